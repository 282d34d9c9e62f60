using System.Security.Cryptography;
using System.Text;
using BackIllustMake;
using Xunit;

namespace Tests
{
    // /DECRYPT: BackIllustMake decrypts an encrypted illustration (.pngx) before recolouring it.
    public class BackIllustMakeTests
    {
        [Fact]
        public void DecryptGivesBackTheEncryptedIllustrationOnlyWithItsPassword()
        {
            byte[] png = Encoding.ASCII.GetBytes("\x89PNG illustration bytes");
            byte[] pngx = CryptLibrary.EncryptBinary(png, "ILLUST_PASSWORD_PLACEHOLDER");

            Assert.NotEqual(png, pngx);
            Assert.Equal(png, CryptLibrary.DecryptBinary(pngx, "ILLUST_PASSWORD_PLACEHOLDER"));
            Assert.ThrowsAny<CryptographicException>(() => CryptLibrary.DecryptBinary(pngx, "another"));
        }
    }
}
