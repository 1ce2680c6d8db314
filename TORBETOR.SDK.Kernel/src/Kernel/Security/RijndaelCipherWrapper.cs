/*
 * Encrypts and decrypts text with a key and IV that are given once at construction. Each call
 * builds a fresh RijndaelManaged from them through Create, so calls share no transform state.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TORBETOR.SDK.Kernel.Security.Crypto
{
    /// <summary>
    /// Rijndael in CBC mode with PKCS7 padding; text goes in as UTF-8 and comes out as Base64.
    /// </summary>
    public class RijndaelCipherWrapper
    {
        private readonly int blockSize;
        private readonly byte[] key;
        private readonly byte[] iv;

        public RijndaelCipherWrapper(int blockSize, byte[] key, byte[] iv)
        {
            this.blockSize = blockSize;
            this.key = key;
            this.iv = iv;
        }

        public string EncryptString(string plainText)
        {
            var bytes = Encoding.UTF8.GetBytes(plainText);
            using (var rijndael = Create())
            using (var encryptor = rijndael.CreateEncryptor())
            {
                // PKCS7 pads up to the next whole block and adds a full block when the input
                // already fills one. With 256-bit blocks, 20 UTF-8 bytes give 32 bytes, which are
                // written as 44 Base64 characters.
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        /// <summary>Null when the text is not something this key encrypted.</summary>
        public string DecryptString(string cipherText)
        {
            try
            {
                // Bad Base64 and bad padding both throw inside the try and come back as null.
                var bytes = Convert.FromBase64String(cipherText);
                using (var rijndael = Create())
                using (var decryptor = rijndael.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private RijndaelManaged Create()
        {
            // The IV must be exactly one block. With blockSize 256 that is 32 bytes taken from the
            // start of iv, and a shorter iv leaves the remaining bytes zero.
            var blockBytes = new byte[blockSize / 8];
            Array.Copy(iv, blockBytes, Math.Min(iv.Length, blockBytes.Length));
            return new RijndaelManaged
            {
                BlockSize = blockSize,
                Key = key,
                IV = blockBytes,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            };
        }
    }
}
