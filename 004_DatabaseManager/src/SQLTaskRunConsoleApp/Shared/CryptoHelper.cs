/*
 * Turns a password into a Base64 string and back; the string carries its own random IV ahead of
 * the ciphertext, so Decrypt needs only the shared config key. Both methods call GetKey on every
 * use, so a missing or wrong-length key fails when a password is first encrypted or decrypted, not
 * at startup.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SQLTaskRunConsoleApp.Shared
{
    /// <summary>
    /// AES-256 (CBC, PKCS7) encrypt/decrypt for monitored-server passwords.
    /// The key is read from appSettings (<c>SqlPlanner.CryptoKey</c> =
    /// Convert.ToBase64String of 32 random bytes).
    /// </summary>
    public static class CryptoHelper
    {
        private static byte[] GetKey()
        {
            string b64 = ConfigurationManager.AppSettings["SqlPlanner.CryptoKey"];
            // An empty or absent setting throws; there is no fallback key.
            if (string.IsNullOrEmpty(b64))
                throw new InvalidOperationException(
                    "Missing appSettings key 'SqlPlanner.CryptoKey'. Generate one with: "
                  + "Convert.ToBase64String(<32 random bytes>).");
            byte[] key = Convert.FromBase64String(b64);
            // A 16- or 24-byte key would work with AES but is rejected here, so only AES-256 is
            // used.
            if (key.Length != 32)
                throw new InvalidOperationException(
                    "'SqlPlanner.CryptoKey' must decode to exactly 32 bytes (AES-256).");
            return key;
        }

        /// <summary>Encrypt UTF-8 text; output = Base64( IV(16) + ciphertext ).</summary>
        public static string Encrypt(string plainText)
        {
            // Null is encrypted as empty text, so the result is never null.
            if (plainText == null) plainText = string.Empty;
            using (Aes aes = Aes.Create())
            {
                aes.Key = GetKey();
                // A fresh IV on each call means the same password encrypts to a different string
                // each time, so stored values can't be compared for equality.
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform enc = aes.CreateEncryptor())
                using (MemoryStream ms = new MemoryStream())
                {
                    // The IV is written before the CryptoStream wraps the stream, so it stays
                    // unencrypted in the first 16 bytes.
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, enc, CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(plainText);
                        cs.Write(data, 0, data.Length);
                        cs.FlushFinalBlock();
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string Decrypt(string cipherTextBase64)
        {
            // Empty input returns empty without reading the key.
            if (string.IsNullOrEmpty(cipherTextBase64)) return string.Empty;
            byte[] all = Convert.FromBase64String(cipherTextBase64);
            using (Aes aes = Aes.Create())
            {
                aes.Key = GetKey();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                // BlockSize is in bits: 128 / 8 = 16, the IV length Encrypt prepends.
                int ivLen = aes.BlockSize / 8;            // 16 bytes for AES
                byte[] iv = new byte[ivLen];
                Buffer.BlockCopy(all, 0, iv, 0, ivLen);
                aes.IV = iv;

                using (ICryptoTransform dec = aes.CreateDecryptor())
                using (MemoryStream ms = new MemoryStream(all, ivLen, all.Length - ivLen))
                using (CryptoStream cs = new CryptoStream(ms, dec, CryptoStreamMode.Read))
                using (StreamReader sr = new StreamReader(cs, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
