using System;
using System.IO;
using System.Security.Cryptography;
using AlmeLio.Objects;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Verifies the ECDSA (P-256 / SHA-256) signatures that protect both auto-updates and license
    /// files. Only the public keys are held here, so a licence or an update cannot be produced
    /// without the matching private key.
    /// </summary>
    public static class SignatureVerifier
    {
        // SubjectPublicKeyInfo (DER, base64) of the keys trusted for update builds.
        private static readonly string[] TrustedPublicKeysSpkiB64 = new[]
        {
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEfDw9JHWE5hGBO35KjoaYXQCqog447U0a5jAmk9OJcIIZwP5RZAeT3hS2LmNgbK3JfReAxq2vdTwfJfkilXIqSg==",
        };

        // Licence signing is a separate authority, so leaking the update-signing key does not allow
        // forging a licence (and vice versa).
        private static readonly string[] TrustedLicenseKeysSpkiB64 = new[]
        {
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE7VVM1fJVkIY0I0r8J0WBhomtRxPdxtWTnZs18+B2j6MDV32q2W5HfvfbjH4e19ffe37c1L/ceWyoGVjFHmiaGQ==",
        };

        /// <summary>
        /// The file is reopened for each key, so every attempt hashes from the start. The result is
        /// true as soon as any trusted key verifies.
        /// </summary>
        public static bool VerifyFile(string path, byte[] signature)
        {
            // A null or empty signature is always rejected without reading the file.
            if (signature == null || signature.Length == 0) return false;
            foreach (string base64 in TrustedPublicKeysSpkiB64)
            {
                try
                {
                    using FileStream fs = File.OpenRead(path);
                    using ECDsa ecdsa = ECDsa.Create();
                    ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64), out _);
                    if (ecdsa.VerifyData(fs, signature, HashAlgorithmName.SHA256))
                        return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>Verifies an update-signed payload using the update trust keys.</summary>
        public static bool Verify(ReadOnlySpan<byte> data, byte[] signature)
        {
            // An empty signature fails before any key is loaded.
            if (signature == null || signature.Length == 0) return false;
            foreach (string base64 in TrustedPublicKeysSpkiB64)
            {
                try
                {
                    using ECDsa ecdsa = ECDsa.Create();
                    ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64), out _);
                    if (ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256))
                        return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>Verifies a licence-signed payload using the licence trust keys.</summary>
        public static bool VerifyLicense(ReadOnlySpan<byte> data, byte[] signature)
        {
            if (signature == null || signature.Length == 0) return false;
            // Only licence keys are tried here. A payload signed with an update key does not pass.
            foreach (string base64 in TrustedLicenseKeysSpkiB64)
            {
                try
                {
                    using ECDsa ecdsa = ECDsa.Create();
                    ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64), out _);
                    if (ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256))
                        return true;
                }
                catch { }
            }
            return false;
        }
    }
}
