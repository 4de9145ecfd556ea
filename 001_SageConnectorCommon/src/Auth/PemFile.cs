#if NETFRAMEWORK
using System.Numerics;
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
        // Mono's CopyWithPrivateKey drops a key whose D, padded to the modulus's length, starts with a zero byte
        // and one below 0x80; d + k·lcm(p-1, q-1) signs alike, so the first of them with a non-zero top byte is taken.
        if (key.D[0] == 0) key.D = FullLengthExponent(key);
        var rsa = RSA.Create();
        rsa.ImportParameters(key);
        return cert.CopyWithPrivateKey(rsa);
    }

    private static byte[] FullLengthExponent(RSAParameters key)
    {
        static BigInteger Unsigned(byte[] bigEndian) => new(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray());
        BigInteger p = Unsigned(key.P) - 1, q = Unsigned(key.Q) - 1, d = Unsigned(key.D);
        var lambda = p * q / BigInteger.GreatestCommonDivisor(p, q);
        var top = BigInteger.One << (8 * (key.Modulus.Length - 1));
        while (d < top) d += lambda;
        return d.ToByteArray().Take(key.Modulus.Length).Reverse().ToArray();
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
