using System.Security.Cryptography;
using System.Text;
using fit.BookDesigner;
using Xunit;
using EditorCrypt = fit.BookDesigner.CryptLibrary;
using IllustMakeCrypt = BackIllustMake.CryptLibrary;

namespace Tests
{
    // Illustrations: an illustration the editor takes in (ReferIllust_Click) is stored as a .pngx
    // encrypted with ToolbarBD.ILLUST_PASSWORD; the editor reads it back with the same key, and
    // BackIllustMake's /ILLUST /DECRYPT (recolouring on 32-bit) must read the very same file.
    public class ImageAndColorTests
    {
        [Fact]
        public void IllustrationTheEditorStoresIsReadByTheEditorAndByBackIllustMake()
        {
            byte[] png = Encoding.ASCII.GetBytes("\x89PNG tiny illustration");
            byte[] pngx = EditorCrypt.EncryptBinary(png, ToolbarBD.ILLUST_PASSWORD);

            Assert.NotEqual(png, pngx);
            Assert.Equal(png, EditorCrypt.DecryptBinary(pngx, ToolbarBD.ILLUST_PASSWORD));
            Assert.Equal(png, IllustMakeCrypt.DecryptBinary(pngx, "ILLUST_PASSWORD_PLACEHOLDER"));
            Assert.ThrowsAny<CryptographicException>(() => IllustMakeCrypt.DecryptBinary(pngx, "another"));
        }
    }
}
