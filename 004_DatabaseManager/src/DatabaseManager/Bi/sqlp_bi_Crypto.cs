/*
 * Encrypts and decrypts short strings, such as saved connection passwords, with a 256-bit AES key
 * in CBC mode and PKCS7 padding. Encrypt makes a fresh random IV for each call, writes it ahead of
 * the ciphertext and Base64-encodes the whole buffer; Decrypt splits the first 16 bytes back off
 * as the IV. Both call BuildKey every time, so the key always follows the current appSettings
 * value.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DatabaseManager.Bi
{
    /// <summary>
    /// Shared secret: appSettings "SqlPlanner.CryptoKey" = base64(32 bytes), else SHA256 of a fallback seed.
    /// Format: base64( [16-byte IV][AES-CBC ciphertext] ), UTF8 plaintext.
    /// </summary>
    public static class sqlp_bi_Crypto
    {
        /// <summary>
        /// Uses the configured value only when it is valid Base64 that decodes to exactly 32 bytes;
        /// otherwise a 32-byte SHA-256 digest of a fixed seed is used. Text encrypted under one key
        /// fails to decrypt after the key changes.
        /// </summary>
        private static byte[] BuildKey()
        {
            string configured = ConfigurationManager.AppSettings["SqlPlanner.CryptoKey"];
            if (!string.IsNullOrEmpty(configured))
            {
                try
                {
                    byte[] k = Convert.FromBase64String(configured);
                    if (k.Length == 32) return k;
                }
                catch { /* fall through */ }
            }
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("<FALLBACK_KEY_SEED>"));
        }

        public static string Encrypt(string plain)
        {
            // Null and empty input come back unchanged with no IV or ciphertext, which is why Save
            // encrypts only a non-empty password.
            if (string.IsNullOrEmpty(plain)) return plain;
            using (Aes aes = Aes.Create())
            {
                aes.Key = BuildKey();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // A random IV means the same password encrypts to different text each time, so
                // stored values can't be compared to test equality.
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(plain);
                        cs.Write(bytes, 0, bytes.Length);
                        cs.FlushFinalBlock();
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>Returns null if the value is too short to hold an IV and ciphertext.</summary>
        public static string Decrypt(string cipher)
        {
            if (string.IsNullOrEmpty(cipher)) return cipher;
            // Input that is not valid Base64 throws here rather than returning null.
            byte[] fullCipher = Convert.FromBase64String(cipher);
            // 16 bytes or fewer can hold only the IV and no cipher block, so null is returned. A
            // key or padding mismatch in longer input throws during ReadToEnd instead.
            if (fullCipher.Length <= 16) return null;
            using (Aes aes = Aes.Create())
            {
                aes.Key = BuildKey();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] iv = new byte[16];
                Array.Copy(fullCipher, 0, iv, 0, 16);
                aes.IV = iv;
                using (MemoryStream ms = new MemoryStream(fullCipher, 16, fullCipher.Length - 16))
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (StreamReader reader = new StreamReader(cs))
                    return reader.ReadToEnd();
            }
        }
    }
}
