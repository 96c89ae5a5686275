using System;
using System.Security.Cryptography;
using System.Text;

namespace AlmeLio
{
    /// <summary>
    /// Encryption of values the program stores (passwords in the configuration, the licence
    /// check file): AES-256-GCM with a key derived from the given key text (PBKDF2-SHA256 and a
    /// random salt per value). A value only decrypts with the key it was encrypted with, and a
    /// changed value is detected.
    /// </summary>
    public static class EncDec
    {
        private const string Prefix = "e1:";
        private const int SaltSize = 16;
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private const int Iterations = 10000;

        /// <summary>Encrypts a value to store; an empty value stays empty.</summary>
        public static string EncryptData(string plainText, string key)
        {
            if (string.IsNullOrEmpty(plainText))
                return "";
            return EncryptAuthenticated(plainText, key);
        }

        /// <summary>Decrypts a stored value; null when it was not encrypted with this key.</summary>
        public static string DecryptData(string cipherText, string key)
        {
            if (string.IsNullOrEmpty(cipherText))
                return "";
            try
            {
                return DecryptAuthenticated(cipherText, key);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Encrypts and authenticates the text under the key ("e1:" + base64 of salt, nonce, tag, data).</summary>
        public static string EncryptAuthenticated(string plainText, string key)
        {
            byte[] plain = Encoding.UTF8.GetBytes(plainText ?? "");
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            byte[] tag = new byte[TagSize];
            byte[] cipher = new byte[plain.Length];
            using (var aes = new AesGcm(DeriveKey(key, salt), TagSize))
                aes.Encrypt(nonce, plain, cipher, tag);

            byte[] all = new byte[SaltSize + NonceSize + TagSize + cipher.Length];
            Buffer.BlockCopy(salt, 0, all, 0, SaltSize);
            Buffer.BlockCopy(nonce, 0, all, SaltSize, NonceSize);
            Buffer.BlockCopy(tag, 0, all, SaltSize + NonceSize, TagSize);
            Buffer.BlockCopy(cipher, 0, all, SaltSize + NonceSize + TagSize, cipher.Length);
            return Prefix + Convert.ToBase64String(all);
        }

        /// <summary>Decrypts what EncryptAuthenticated made; throws CryptographicException for another key or a changed value.</summary>
        public static string DecryptAuthenticated(string cipherText, string key)
        {
            if (cipherText == null || !cipherText.StartsWith(Prefix, StringComparison.Ordinal))
                throw new CryptographicException("Not an encrypted value");
            byte[] all;
            try
            {
                all = Convert.FromBase64String(cipherText.Substring(Prefix.Length).Trim());
            }
            catch (FormatException ex)
            {
                throw new CryptographicException("Not an encrypted value", ex);
            }
            if (all.Length < SaltSize + NonceSize + TagSize)
                throw new CryptographicException("Encrypted value too short");

            byte[] salt = all.AsSpan(0, SaltSize).ToArray();
            var nonce = all.AsSpan(SaltSize, NonceSize);
            var tag = all.AsSpan(SaltSize + NonceSize, TagSize);
            var cipher = all.AsSpan(SaltSize + NonceSize + TagSize);
            byte[] plain = new byte[cipher.Length];
            using (var aes = new AesGcm(DeriveKey(key, salt), TagSize))
                aes.Decrypt(nonce, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }

        private static byte[] DeriveKey(string key, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(key ?? ""), salt, Iterations, HashAlgorithmName.SHA256, 32);
        }
    }
}
