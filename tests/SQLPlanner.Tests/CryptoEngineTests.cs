/*
 * Checks that CryptoEngine round-trips non-ASCII text under one key and that decrypting with a
 * different key throws a CryptographicException.
 */
using System.Security.Cryptography;
using SQLPlanner.Services;
using Xunit;

namespace SQLPlanner.Tests
{
    public class CryptoEngineTests
    {
        [Fact]
        public void Encrypt_ThenDecryptWithSameKey_GivesTextBack()
        {
            var cipher = CryptoEngine.Encrypt("Pässword-1 ✓", "key-one");

            Assert.NotEqual("Pässword-1 ✓", cipher);
            Assert.Equal("Pässword-1 ✓", CryptoEngine.Decrypt(cipher, "key-one"));
        }

        [Fact]
        public void Decrypt_WithWrongKey_Throws()
        {
            var cipher = CryptoEngine.Encrypt("secret", "key-one");

            // ThrowsAny also accepts exception types derived from CryptographicException.
            Assert.ThrowsAny<CryptographicException>(() => CryptoEngine.Decrypt(cipher, "key-two"));
        }
    }
}
