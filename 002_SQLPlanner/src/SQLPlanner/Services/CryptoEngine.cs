using System;
using System.Security.Cryptography;
using System.Text;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Encrypts the stored secrets (server passwords, settings, licence data) under a key string
    /// that the caller names. AES-256-CBC with a random IV, followed by an HMAC-SHA256 over IV and
    /// cipher text, all base64: Decrypt with another key, or of altered text, throws
    /// CryptographicException. Empty text stays empty. Shared by the web app, 001 and 004.
    /// </summary>
    public static class CryptoEngine
    {
        private const int IvSize = 16, MacSize = 32;

        public static string Encrypt(string text, string key)
        {
            if (string.IsNullOrEmpty(text)) return "";
            byte[] encKey, macKey;
            Keys(key, out encKey, out macKey);
            using (var aes = Aes.Create())
            {
                aes.Key = encKey;
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher;
                using (var enc = aes.CreateEncryptor()) cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
                var data = new byte[IvSize + cipher.Length + MacSize];
                Buffer.BlockCopy(aes.IV, 0, data, 0, IvSize);
                Buffer.BlockCopy(cipher, 0, data, IvSize, cipher.Length);
                using (var hmac = new HMACSHA256(macKey))
                    Buffer.BlockCopy(hmac.ComputeHash(data, 0, IvSize + cipher.Length), 0, data, IvSize + cipher.Length, MacSize);
                return Convert.ToBase64String(data);
            }
        }

        public static string Decrypt(string text, string key)
        {
            if (string.IsNullOrEmpty(text)) return "";
            byte[] data;
            try { data = Convert.FromBase64String(text); }
            catch (FormatException) { throw new CryptographicException("The text is not encrypted."); }
            if (data.Length < IvSize + 16 + MacSize) throw new CryptographicException("The text is not encrypted.");
            byte[] encKey, macKey;
            Keys(key, out encKey, out macKey);
            int cipherLength = data.Length - IvSize - MacSize;
            byte[] mac;
            using (var hmac = new HMACSHA256(macKey)) mac = hmac.ComputeHash(data, 0, IvSize + cipherLength);
            // Every byte is compared, so the time taken does not tell how much of the MAC matched.
            int diff = 0;
            for (int i = 0; i < MacSize; i++) diff |= mac[i] ^ data[IvSize + cipherLength + i];
            if (diff != 0) throw new CryptographicException("The text was not encrypted with this key.");
            using (var aes = Aes.Create())
            {
                aes.Key = encKey;
                var iv = new byte[IvSize];
                Buffer.BlockCopy(data, 0, iv, 0, IvSize);
                aes.IV = iv;
                using (var dec = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, IvSize, cipherLength));
            }
        }

        // Two independent keys from the key string: one for AES, one for the HMAC.
        private static void Keys(string key, out byte[] encKey, out byte[] macKey)
        {
            byte[] root;
            using (var sha = SHA256.Create()) root = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
            using (var hmac = new HMACSHA256(root))
            {
                encKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("encryption"));
                macKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("authentication"));
            }
        }
    }
}
