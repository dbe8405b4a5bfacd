/*
 * Encrypts a password with CryptoServices and checks the round trip. DecryptWebTriggerSecret
 * decrypts a value carrying the prefix and returns text without the prefix unchanged.
 */
using Codice.CM.Triggers;
using Codice.Utils;
using Xunit;

namespace Codice.Tests.Utils
{
    public class PasswordCipherTests
    {
        [Fact]
        public void ServerObfuscatedSecretDecryptsAndPlainTextPassesThrough()
        {
            string secret = CryptoServices.GetEncryptedPassword("p@ss word");

            Assert.StartsWith("|SoC|", secret);
            Assert.Equal("p@ss word", DecryptWebTriggerSecret.DecryptIfNeeded(secret, null, null));
            Assert.Equal("plain", DecryptWebTriggerSecret.DecryptIfNeeded("plain", null, null));
            // A value with the prefix that does not decrypt gives an empty string rather than an
            // exception.
            Assert.Equal(string.Empty, CryptoServices.GetDecryptedPassword("|SoC|not-a-cipher"));
        }
    }
}
