/*
 * Turns bytes into their MD5 digest as hexadecimal text, with a new hasher made and disposed on
 * each call.
 */
using System.Security.Cryptography;
using System.Text;

namespace IOLicence
{
    public static class Md5Hash
    {
        /// <summary>
        /// MD5 of the data, as 32 lower-case hexadecimal digits.
        /// </summary>
        public static string HexaHash(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                var hex = new StringBuilder(32);
                // "x2" pads each byte to two digits: byte 10 gives "0a", not "a".
                foreach (var b in md5.ComputeHash(data))
                    hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
