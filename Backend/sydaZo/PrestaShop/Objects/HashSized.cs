using System.Security.Cryptography;
using System.Text;

namespace sydaZo.PrestaShop.Objects
{
    /// <summary>
    /// A value's digest and the size of the data it was made from, to tell whether a value
    /// changed since it was last sent.
    /// </summary>
    public class HashSized
    {
        public byte[] Hash { get; set; }

        public int Length { get; set; }

        /// <summary>
        /// MD5 of the UTF-8 text; null counts as the empty text.
        /// </summary>
        public static HashSized FromString(string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s ?? "");
            using (var md5 = MD5.Create())
                return new HashSized() { Hash = md5.ComputeHash(bytes), Length = bytes.Length };
        }
    }
}
