using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace SageConnector.Common.Auth;

/// <summary>
/// Subject, expiry and validity of the loaded connector certificate, for the config form.
/// </summary>
public class CertificateInfo
{
    public string Subject { get; set; } = "";
    public DateTime NotAfter { get; set; }
    public bool IsValid { get; set; }
}

/// <summary>
/// The connector's certificate, issued by the backend at pairing, and the auth tokens signed with
/// its private key. A token is base64url(JSON payload) "." base64url(RSA SHA-256 signature of the
/// first part); the payload carries connector_id, pin, iat (unix seconds) and a nonce, so every
/// token is fresh.
/// </summary>
public class CertificateAuth
{
    private readonly ILogger<CertificateAuth>? _logger;
    private X509Certificate2? _certificate;

    public CertificateAuth(ILogger<CertificateAuth>? logger)
    {
        _logger = logger;
    }

    public bool IsLoaded => _certificate != null;
    public string? LoadError { get; private set; }

    /// <summary>
    /// Loads the certificate file the config names: PEM holding the certificate and its private
    /// key, or PFX with an optional password. False, with LoadError, when it cannot be used.
    /// </summary>
    public bool LoadFromFile(string path, string? password = null)
    {
        _certificate = null;
        LoadError = null;
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                LoadError = $"Certificate file not found: {path}";
                _logger?.LogWarning("{Error}", LoadError);
                return false;
            }

            var cert = File.ReadAllText(path).Contains("-----BEGIN", StringComparison.Ordinal)
#if NETFRAMEWORK
                ? PemFile.LoadCertificate(path)
                : new X509Certificate2(path, password);
#else
                ? X509Certificate2.CreateFromPemFile(path)
                : X509CertificateLoader.LoadPkcs12FromFile(path, password);
#endif
            if (!cert.HasPrivateKey || cert.GetRSAPrivateKey() == null)
            {
                LoadError = "Certificate has no RSA private key";
                _logger?.LogWarning("{Error}: {Path}", LoadError, path);
                return false;
            }

            _certificate = cert;
            _logger?.LogInformation("Loaded certificate {Subject}, valid until {NotAfter:yyyy-MM-dd}", cert.Subject, cert.NotAfter);
            return true;
        }
        catch (Exception ex)
        {
            LoadError = $"Could not load certificate: {ex.Message}";
            _logger?.LogWarning("{Error}", LoadError);
            return false;
        }
    }

    public CertificateInfo? GetInfo()
    {
        if (_certificate == null) return null;
        var now = DateTime.Now;
        return new CertificateInfo
        {
            Subject = _certificate.Subject,
            NotAfter = _certificate.NotAfter,
            IsValid = now >= _certificate.NotBefore && now <= _certificate.NotAfter
        };
    }

    /// <summary>
    /// A fresh signed token for the backend. Throws when no certificate is loaded.
    /// </summary>
    public string CreateAuthToken(string connectorId, string pin)
    {
        var rsa = _certificate?.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("Certificate not loaded");
        var payload = JsonConvert.SerializeObject(new
        {
            connector_id = connectorId,
            pin = pin ?? "",
            iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant()
        });
        var head = Base64Url(Encoding.UTF8.GetBytes(payload));
        var signature = rsa.SignData(Encoding.ASCII.GetBytes(head), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return head + "." + Base64Url(signature);
    }

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
