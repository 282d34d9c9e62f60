/*
 * Encrypts and decrypts byte arrays with Rijndael, using a key and IV that are both derived from a
 * password through Rfc2898DeriveBytes with a fixed salt and 1000 iterations. The derivation is
 * deterministic, so a given password always produces the same key and IV. DecryptBinary therefore
 * only recovers data that EncryptBinary produced with the identical password.
 */
using System.Text;
using System.Security.Cryptography;

namespace fit.BookDesigner
{
    public class CryptLibrary
    {
        public static byte[] EncryptBinary(
            byte[] buffer, string password)
        {
            //RijndaelManagedオブジェクトの作成
            RijndaelManaged rijndael = new RijndaelManaged();

            //bufferを暗号化する
            byte[] encrypted;
            // KeySize and BlockSize are in bits; GenerateKeyFromPassword divides them by 8 to get
            // byte counts.
            GenerateKeyFromPassword(password, rijndael.KeySize, out var key, rijndael.BlockSize, out var iv);
            rijndael.Key = key;
            rijndael.IV = iv;
            ICryptoTransform encryptor = rijndael.CreateEncryptor();
            // The whole buffer is transformed in one call with the default padding, so the output
            // is rounded up to whole blocks, e.g. 20 input bytes with 16-byte blocks give 32.
            encrypted = encryptor.TransformFinalBlock(
                buffer, 0, buffer.Length);
            encryptor.Dispose();

            return encrypted;
        }

        /// <summary>
        /// AES暗号化された2進データを復号化する
        /// </summary>
        /// <param name="buffer">暗号化された2進データ</param>
        /// <param name="password">パスワード</param>
        /// <returns>元の2進データ</returns>
        public static byte[] DecryptBinary(
            byte[] buffer, string password)
        {
            //RijndaelManagedオブジェクトの作成
            RijndaelManaged rijndael = new RijndaelManaged();

            //bufferを復号化する
            byte[] decrypted;
            GenerateKeyFromPassword(password, rijndael.KeySize, out var key, rijndael.BlockSize, out var iv);
            rijndael.Key = key;
            rijndael.IV = iv;
            ICryptoTransform decryptor = rijndael.CreateDecryptor();
            // With a wrong password or altered data, padding removal usually fails here and throws
            // a CryptographicException.
            decrypted = decryptor.TransformFinalBlock(
                buffer, 0, buffer.Length);
            decryptor.Dispose();

            return decrypted;
        }

        private static void GenerateKeyFromPassword(string password, int keySize, out byte[] key, int blockSize, out byte[] iv)
        {
            // saltを決める
            byte[] salt = Encoding.UTF8.GetBytes("saltは必ず8バイト以上");

            // Rfc2898DeriveBytesオブジェクトを作る
            var deriveBytes = new Rfc2898DeriveBytes(password, salt);

            // 反復処理回数を指定する デフォルトで1000回
            deriveBytes.IterationCount = 1000;

            // Key and IV come from one continuous derived stream: with a 256-bit key and 128-bit
            // block, the first 32 bytes become the key and the next 16 the IV.
            key = deriveBytes.GetBytes(keySize/8);
            iv = deriveBytes.GetBytes(blockSize/8);
        }
    }
}
