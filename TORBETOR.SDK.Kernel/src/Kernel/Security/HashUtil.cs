/*
 * Turns bytes into lower-case hexadecimal and hashes text with SHA-256 in that form.
 */
using System.Security.Cryptography;
using System.Text;

namespace TORBETOR.SDK.Kernel.Security.Crypto
{
    public static class HashUtil
    {
        /// <summary>The SHA-256 of the text's UTF-8 bytes, as lower-case hex.</summary>
        public static string Sha256(string text)
        {
            using (var sha = SHA256.Create())
            {
                return ByteArrayToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        public static string ByteArrayToHexString(byte[] bytes)
        {
            var hex = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                // Each byte becomes two digits with any leading zero kept, so bytes 0x0A and 0xFF
                // give 0aff. The string is always twice the array's length.
                hex.Append(b.ToString("x2"));
            }
            return hex.ToString();
        }
    }
}
