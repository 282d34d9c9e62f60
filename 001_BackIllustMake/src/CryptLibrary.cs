/*
 * Encrypts and decrypts byte arrays with Rijndael, using a key and IV that are both derived from a
 * password. Because the same password always reproduces the same pair, DecryptBinary reverses
 * EncryptBinary. Each call builds a new cipher with default settings and processes the whole
 * buffer as one final block.
 */
using System.Text;
using System.Security.Cryptography;

namespace BackIllustMake
{
    public class CryptLibrary
    {
        /// <summary>
        /// The output includes padding, so it is longer than the input; with the default 128-bit
        /// block, 20 bytes become 32.
        /// </summary>
        public static byte[] EncryptBinary(byte[] buffer, string password)
        {
            RijndaelManaged aes = new RijndaelManaged();

            byte[] key;
            byte[] iv;

            // With the default sizes, KeySize 256 and BlockSize 128, this derives a 32-byte key
            // and a 16-byte IV.
            GenerateKeyFromPassword(password, aes.KeySize, out key, aes.BlockSize,
                        out iv);

            aes.Key = key;
            aes.IV = iv;

            ICryptoTransform encryptor = aes.CreateEncryptor();
            byte[] encrypted = encryptor.TransformFinalBlock(buffer, 0, buffer.Length);
            encryptor.Dispose();

            return encrypted;
        }

        /// <summary>
        /// A wrong password or altered data usually fails the padding check and throws
        /// CryptographicException.
        /// </summary>
        public static byte[] DecryptBinary(byte[] buffer, string password)
        {
            RijndaelManaged aes = new RijndaelManaged();

            byte[] key;
            byte[] iv;

            GenerateKeyFromPassword(password, aes.KeySize, out key, aes.BlockSize, out iv);

            aes.Key = key;
            aes.IV = iv;

            ICryptoTransform decryptor = aes.CreateDecryptor();
            byte[] encrypted = decryptor.TransformFinalBlock(buffer, 0, buffer.Length);
            decryptor.Dispose();

            return encrypted;
        }

        /// <summary>
        /// The key and IV are read in sequence from one PBKDF2 stream: the first keySize/8 bytes
        /// form the key and the next blockSize/8 bytes form the IV. Swapping the two GetBytes calls
        /// would change both.
        /// </summary>
        private static void GenerateKeyFromPassword(string password, int keySize,
                                            out byte[] key, int blockSize, out byte[] iv)
        {
            byte[] salt = Encoding.UTF8.GetBytes("saltは必ず8バイト以上");

            Rfc2898DeriveBytes deriveBytes =
                new Rfc2898DeriveBytes(password, salt);

            deriveBytes.IterationCount = 1000; // 反復処理回数を指定する
                                               //キーを共に返す
            key = deriveBytes.GetBytes(keySize / 8); // キーを取得する
            iv = deriveBytes.GetBytes(blockSize / 8); // 初期化ベクタを取得する
        }


    }
}
