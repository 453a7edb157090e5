/*
 * Encrypts and decrypts strings with AES-256 in CBC mode and PKCS7 padding, using a 32-byte key
 * supplied as base64. Each ciphertext is returned as base64 of the IV followed by the encrypted
 * bytes. Decrypt reads that IV back from the front, so both methods must keep this layout.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SQLPlanner.Services
{
    /// <summary>
    /// AES-256-CBC encryption/decryption. The key lives in config
    /// (AlertCrypto:MonitoredServerKey) and is base64 encoded.
    /// </summary>
    public static class AlertCryptoHelper
    {
        public static string Encrypt(string plainText, string? base64Key)
        {
            if (plainText == null) plainText = string.Empty;
            var key = GetKey(base64Key);
            using var aes = Aes.Create();
            aes.Key = key;
            // A fresh random IV on every call means encrypting the same text twice gives different
            // output.
            aes.GenerateIV();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var encryptor = aes.CreateEncryptor();
            using var ms = new MemoryStream();
            // The IV is written in the clear ahead of the ciphertext because Decrypt needs it and
            // it is stored nowhere else.
            ms.Write(aes.IV, 0, aes.IV.Length);
            using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            {
                var bytes = Encoding.UTF8.GetBytes(plainText);
                cs.Write(bytes, 0, bytes.Length);
                // FlushFinalBlock writes the padded last block before ms.ToArray runs. For
                // example, 5 UTF-8 bytes pad to 16, giving 16 IV bytes plus 16 cipher bytes, which
                // is 44 base64 characters.
                cs.FlushFinalBlock();
            }
            return Convert.ToBase64String(ms.ToArray());
        }

        public static string Decrypt(string cipherTextBase64, string? base64Key)
        {
            // Null or empty input returns an empty string without checking the key.
            if (string.IsNullOrEmpty(cipherTextBase64)) return string.Empty;
            var key = GetKey(base64Key);
            var cipherBytes = Convert.FromBase64String(cipherTextBase64);

            using var aes = Aes.Create();
            aes.Key = key;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            // The AES block size is 128 bits, so the IV is the first 16 bytes.
            var ivLength = aes.BlockSize / 8;
            var iv = new byte[ivLength];
            Buffer.BlockCopy(cipherBytes, 0, iv, 0, ivLength);
            aes.IV = iv;

            using var decryptor = aes.CreateDecryptor();
            // The stream covers only the bytes after the IV, which are the encrypted part.
            using var ms = new MemoryStream(cipherBytes, ivLength, cipherBytes.Length - ivLength);
            using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var sr = new StreamReader(cs, Encoding.UTF8);
            return sr.ReadToEnd();
        }

        private static byte[] GetKey(string? base64Key)
        {
            if (string.IsNullOrEmpty(base64Key))
                throw new InvalidOperationException("Missing config key 'AlertCrypto:MonitoredServerKey'. Generate one with: Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).");
            var key = Convert.FromBase64String(base64Key);
            // A key that is valid base64 but decodes to any length other than 32 bytes is
            // rejected.
            if (key.Length != 32)
                throw new InvalidOperationException("'AlertCrypto:MonitoredServerKey' must decode to exactly 32 bytes (AES-256).");
            return key;
        }
    }
}
