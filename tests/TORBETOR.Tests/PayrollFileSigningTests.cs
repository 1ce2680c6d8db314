/*
 * Checks that UtHMACSHA1.ProcessFile writes the input's lines joined by LF, followed by the
 * upper-case hex HMAC-SHA1 of that text keyed with the ASCII bytes of the key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Payroll.LANMETRA;
using Xunit;

namespace TORBETOR.Tests
{
    public class PayrollFileSigningTests
    {
        [Fact]
        public void ProcessFile_WritesLinesJoinedByLfThenUpperHexHmac()
        {
            var input = Path.GetTempFileName();
            var output = Path.GetTempFileName();
            File.WriteAllText(input, "EMP|001|1500.00\r\nEMP|002|2300.50\r\n");

            new UtHMACSHA1().ProcessFile(input, output, "seed-key");

            // The final CRLF leaves no trailing LF, so the body ends at the last line's text.
            const string body = "EMP|001|1500.00\nEMP|002|2300.50";
            var expected = new StringBuilder(body);
            foreach (var b in new HMACSHA1(Encoding.ASCII.GetBytes("seed-key")).ComputeHash(Encoding.ASCII.GetBytes(body)))
            {
                expected.Append(b.ToString("X2"));
            }
            Assert.Equal(expected.ToString(), File.ReadAllText(output));
        }
    }
}
