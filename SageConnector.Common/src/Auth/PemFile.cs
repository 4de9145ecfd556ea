#if NETFRAMEWORK
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SageConnector.Common.Auth;

/// <summary>
/// PEM loading for the .NET Framework build (the tray's), which has no
/// X509Certificate2.CreateFromPemFile: the CERTIFICATE block, with the RSA key beside it as PKCS#8
/// ("PRIVATE KEY", what pairing pushes) or PKCS#1 ("RSA PRIVATE KEY").
/// </summary>
internal static class PemFile
{
    public static X509Certificate2 LoadCertificate(string path)
    {
        var text = File.ReadAllText(path);
        var cert = new X509Certificate2(Block(text, "CERTIFICATE")
            ?? throw new CryptographicException("No CERTIFICATE block in " + path));
        var pkcs8 = Block(text, "PRIVATE KEY");
        var pkcs1 = pkcs8 != null ? new Der(pkcs8).Pkcs8RsaKey() : Block(text, "RSA PRIVATE KEY");
        if (pkcs1 == null) return cert;

        var key = new Der(pkcs1).RsaPrivateKey();
        var rsa = RSA.Create();
        rsa.ImportParameters(key);
        var withKey = cert.CopyWithPrivateKey(rsa);
        // Mono's certificate store writes the key's parts as DER integers just as RSA exports them, zero-padded, and
        // drops the key when a part then starts 00 and a byte under 0x80, which is not DER; it gets them unpadded.
        return withKey.HasPrivateKey ? withKey : cert.CopyWithPrivateKey(new UnpaddedKey(key));
    }

    /// <summary>An RSA key that only hands on its parts, without the zero bytes that pad them.</summary>
    private sealed class UnpaddedKey : RSA
    {
        private readonly RSAParameters _key;

        public UnpaddedKey(RSAParameters key) { _key = key; }

        public override RSAParameters ExportParameters(bool includePrivateParameters) => new()
        {
            Modulus = Trim(_key.Modulus), Exponent = Trim(_key.Exponent), D = Trim(_key.D), P = Trim(_key.P),
            Q = Trim(_key.Q), DP = Trim(_key.DP), DQ = Trim(_key.DQ), InverseQ = Trim(_key.InverseQ),
        };

        public override void ImportParameters(RSAParameters parameters) => throw new NotSupportedException();

        private static byte[] Trim(byte[] value) => value.SkipWhile(b => b == 0).ToArray();
    }

    /// <summary>The bytes of the first "-----BEGIN label-----" block, null when there is none.</summary>
    private static byte[]? Block(string text, string label)
    {
        var begin = $"-----BEGIN {label}-----";
        int start = text.IndexOf(begin, StringComparison.Ordinal);
        if (start < 0) return null;
        start += begin.Length;
        int end = text.IndexOf($"-----END {label}-----", start, StringComparison.Ordinal);
        return end < 0 ? null : Convert.FromBase64String(text.Substring(start, end - start).Trim());
    }

    /// <summary>Just enough DER to read an RSA private key.</summary>
    private sealed class Der
    {
        private readonly byte[] _der;
        private int _pos;

        public Der(byte[] der) { _der = der; }

        /// <summary>PrivateKeyInfo: SEQUENCE { version, algorithm, OCTET STRING RSAPrivateKey }.</summary>
        public byte[] Pkcs8RsaKey()
        {
            Enter(0x30);
            Read(0x02);
            Read(0x30);
            return Read(0x04);
        }

        /// <summary>RSAPrivateKey: SEQUENCE { version, n, e, d, p, q, dp, dq, qinv }.</summary>
        public RSAParameters RsaPrivateKey()
        {
            Enter(0x30);
            Read(0x02);
            var modulus = Unsigned(Read(0x02), 0);
            int half = (modulus.Length + 1) / 2;
            return new RSAParameters
            {
                Modulus = modulus,
                Exponent = Unsigned(Read(0x02), 0),
                D = Unsigned(Read(0x02), modulus.Length),
                P = Unsigned(Read(0x02), half),
                Q = Unsigned(Read(0x02), half),
                DP = Unsigned(Read(0x02), half),
                DQ = Unsigned(Read(0x02), half),
                InverseQ = Unsigned(Read(0x02), half),
            };
        }

        /// <summary>Steps into a constructed value.</summary>
        private void Enter(byte tag) => _pos = Header(tag).Start;

        private byte[] Read(byte tag)
        {
            var (start, length) = Header(tag);
            _pos = start + length;
            var value = new byte[length];
            Array.Copy(_der, start, value, 0, length);
            return value;
        }

        /// <summary>The tag at the reading position and its length, short or long form.</summary>
        private (int Start, int Length) Header(byte tag)
        {
            if (_der[_pos] != tag)
                throw new CryptographicException($"Unexpected DER tag 0x{_der[_pos]:x2}, expected 0x{tag:x2}");
            int pos = _pos + 1;
            int length = _der[pos++];
            if (length > 0x80)
            {
                int count = length & 0x7f;
                length = 0;
                while (count-- > 0) length = (length << 8) | _der[pos++];
            }
            return (pos, length);
        }

        /// <summary>A DER INTEGER as the unsigned big-endian bytes RSAParameters takes, left-padded
        /// to <paramref name="size"/> (the key parts must have their full length).</summary>
        private static byte[] Unsigned(byte[] value, int size)
        {
            int skip = 0;
            while (skip < value.Length - 1 && value[skip] == 0) skip++;
            int length = Math.Max(value.Length - skip, size);
            var result = new byte[length];
            Array.Copy(value, skip, result, length - (value.Length - skip), value.Length - skip);
            return result;
        }
    }
}
#endif
