using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Valrovio.Framework.Encryption
{
    /// <summary>
    /// Triple DES encryption of text, as used for registration keys. The Triple DES key is the
    /// MD5 hash of the given key, which may be of any length; only the first 8 bytes of the IV
    /// are used.
    /// </summary>
    public class TripleDESEncryption
    {
        /// <summary>
        /// Encrypts UTF-8 text with Triple DES (CBC, PKCS7 padding).
        /// </summary>
        /// <param name="key">Key code; its MD5 hash is the Triple DES key.</param>
        /// <param name="iv">Initialization vector; its first 8 bytes are used.</param>
        /// <param name="data">Text to encrypt.</param>
        /// <returns>The encrypted bytes.</returns>
        public static byte[] EncryptDataToBytes(byte[] key, byte[] iv, string data)
        {
            using (TripleDESCryptoServiceProvider tdes = CreateProvider(key, iv))
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, tdes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(data);
                    cs.Write(plain, 0, plain.Length);
                    cs.FlushFinalBlock();
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Decrypts bytes made by EncryptDataToBytes with the same key and IV. A wrong key
        /// throws: on the padding, or on the text, which must be valid UTF-8.
        /// </summary>
        /// <param name="data">Encrypted bytes.</param>
        /// <param name="key">Key code; its MD5 hash is the Triple DES key.</param>
        /// <param name="iv">Initialization vector; its first 8 bytes are used.</param>
        /// <returns>The decrypted text.</returns>
        public static string DecryptDataFromByte(byte[] data, byte[] key, byte[] iv)
        {
            using (TripleDESCryptoServiceProvider tdes = CreateProvider(key, iv))
            using (ICryptoTransform decryptor = tdes.CreateDecryptor())
            {
                byte[] plain = decryptor.TransformFinalBlock(data, 0, data.Length);
                return new UTF8Encoding(false, true).GetString(plain);
            }
        }

        private static TripleDESCryptoServiceProvider CreateProvider(byte[] key, byte[] iv)
        {
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Mode = CipherMode.CBC;
            tdes.Padding = PaddingMode.PKCS7;
            tdes.Key = MD5.Create().ComputeHash(key);
            byte[] iv8 = new byte[8];
            System.Array.Copy(iv, iv8, 8);
            tdes.IV = iv8;
            return tdes;
        }
    }
}
