/*
 * Computes an HMAC-SHA1 signature of a text file and writes the normalized text followed by that
 * signature to another file. The input's lines are rejoined with "\n", the key and text are
 * ASCII-encoded, and the hash runs through a write-only crypto stream. The class is exposed to
 * COM.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;

namespace Payroll.LANMETRA
{
    [ProgId("Payroll.LANMETRA.UtHMACSHA1")]
    [Guid("EB08BA62-C58F-44DC-BB8B-B2344445C5F1")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class UtHMACSHA1
    {
        public void ProcessFile(String InputFilePath, String OutputFilePath, String SeedKey)
        {
            // ASCII Encoding on string
            int i;
            Byte[] bKeyText;
            Byte[] bInputText;
            String strInputText;
            //call streaming reader for streaming the file
            StreamReader objStrRdr = new StreamReader(InputFilePath);
            string sLine = "";

            strInputText = "";
            using (objStrRdr)
            {
                while (sLine != null)
                {

                    sLine = objStrRdr.ReadLine();
                    if (sLine != null)
                    {
                        strInputText = strInputText + sLine + "\n";
                    }
                }
            }


            //String conversion to byte array
            if (strInputText.Length > 0)
            {
                // Drops only the final "\n", so "a\r\nb\r\n" becomes "a\nb", which is the exact
                // text that is hashed and written.
                strInputText = strInputText.Remove(strInputText.Length - 1, 1);
            }

            bKeyText = new ASCIIEncoding().GetBytes(SeedKey);
            bInputText = new ASCIIEncoding().GetBytes(strInputText);


            ////Generate the hash value for the given text
            HMACSHA1 objHMACSHA1 = new HMACSHA1(bKeyText);
            // Writing into Stream.Null discards the data while the HMAC transform still consumes
            // it; Close finalizes the hash, so Hash is read only after it.
            CryptoStream objCryptoStream = new CryptoStream(Stream.Null, objHMACSHA1, CryptoStreamMode.Write);
            objCryptoStream.Write(bInputText, 0, bInputText.Length);
            objCryptoStream.Close();

            Byte[] result = objHMACSHA1.Hash;
            //Encode the output to the string

            String strHMACHash = "";

            for (i = 0; i < result.Length; i++)
            {
                // Each byte becomes two uppercase hex digits, so SHA-1's 20 bytes give 40
                // characters.
                strHMACHash = strHMACHash + result[i].ToString("X2");

            }

            //close the streaming reader connection
            objStrRdr.Close();
            // Passing false overwrites any existing output file instead of appending.
            StreamWriter objStrWrite = new StreamWriter(OutputFilePath, false, Encoding.ASCII);
            objStrWrite.Write(strInputText);
            // The hash directly follows the text, with no separator.
            objStrWrite.Write(strHMACHash);
            objStrWrite.Close();



        }

    }

}
