/*
 * Helpers shared across the program: a reversible hex encoding used for stored passwords, the
 * registry path of the domain list, and turning a URL or path into text usable as a file name.
 * DecyptString undoes what EncryptString produces.
 */
using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;

namespace ObveLix
{
    public static class Common
    {
        /// <summary>
        /// The text is reversed, then read two hex digits at a time. Each pair is XORed with 9000
        /// and reduced to its low byte, which is mapped through the default code page to a char.
        /// Example: "4A" gives 0x4A XOR 0x2328 = 0x2362, so the byte kept is 0x62.
        /// </summary>
        public static string DecyptString(string inputString)
        {
            try
            {
                string outPutString = "";
                string tempString = "";
                // EncryptString reverses its whole hex output as its last step, so the reversal is
                // undone here first.
                foreach (char c in inputString.Reverse())
                {
                    tempString = tempString + c;
                }
                while (tempString.Length > 0)
                {
                    // An odd length makes Substring throw on the last pair, and so does a non-hex
                    // pair; both end in the catch.
                    String chars = tempString.Substring(0, 2);
                    tempString = tempString.Substring(2);
                    int n = Convert.ToInt32(Convert.ToInt64(chars, 16));
                    int i = n ^ 9000;
                    byte[] oneCharByte = { unchecked((byte)i) };
                    byte[] uniByte = Encoding.Convert(Encoding.Default, Encoding.Unicode, oneCharByte);
                    outPutString = outPutString + Convert.ToChar(uniByte[0]);
                }
                return outPutString;
            }
            catch
            {
                // On any failure the input comes back unchanged.
                return inputString;
            }
        }
        public static string EncryptString(string plainString)
        {
            string outPutString = "";
            string tempString = "";
            for (int cnt = 0; cnt < plainString.Length; cnt++)
            {
                // Each char is XORed with 9000 and written as upper-case hex. TrimStart removes
                // every leading '2' or '3' character, not just the exact prefix "23".
                int i = Convert.ToInt32((char)(Convert.ToInt64(plainString[cnt]) ^ 9000));
                string hexSum = i.ToString("X").TrimStart("23".ToCharArray());
                tempString = tempString + hexSum;
            }
            foreach (char c in tempString.Reverse())
            {
                outPutString = outPutString + c;
            }
            byte[] oneCharByte = Encoding.Unicode.GetBytes(outPutString);
            byte[] uniByte = Encoding.Convert(Encoding.Default, Encoding.Unicode, oneCharByte);
            return outPutString;
        }
        public static string RegistryDefaultExchDomainsList
        {
            get
            {
                // On a 64-bit OS the path goes through Wow6432Node, the 32-bit registry view.
                if (Environment.Is64BitOperatingSystem)
                    return @"SOFTWARE\Wow6432Node\SysazoAuditor Suite\SysazoAuditor Suite\ExchOnlineDomainsList";
                return @"Software\SysazoAuditor Suite\SysazoAuditor Suite\ExchOnlineDomainsList";
            }
        }
        public static string AlterUrlToFileName(string urlString)
        {
            string outText = urlString;
            if (urlString.ToLower().Contains("://"))
            {
                outText = urlString.Substring(urlString.IndexOf("://") + 3);
            }
            outText = outText.Replace("/", "").Replace(":", "").Replace("?", "");
            return outText;
        }
        public static string ExecutionPath
        {
            get { return Assembly.GetEntryAssembly().Location; }
        }
    }
}
