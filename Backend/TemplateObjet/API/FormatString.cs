using System.Text.RegularExpressions;

namespace TemplateObjet.API
{
    public static class FormatString
    {
        private static readonly Regex _Mail = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$", RegexOptions.Compiled);

        /// <summary>
        /// Cuts the text to at most maxLength characters, the last one being the ellipsis when it
        /// was cut.
        /// </summary>
        public static string Trunc(string s, int maxLength, char ellipsis)
        {
            if (s == null || s.Length <= maxLength)
                return s;
            return s.Substring(0, maxLength - 1) + ellipsis;
        }

        /// <summary>
        /// Doubles the quotes, for a text put between quotes in SQL.
        /// </summary>
        public static string SqlEscape(string s)
        {
            return s?.Replace("'", "''");
        }

        /// <summary>
        /// A first name as it is written: "jean-marie" gives "Jean-Marie".
        /// </summary>
        public static string StylePrenom(string prenom)
        {
            if (prenom == null)
                return null;
            var chars = prenom.Trim().ToLower().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (i == 0 || chars[i - 1] == ' ' || chars[i - 1] == '-')
                    chars[i] = char.ToUpper(chars[i]);
            return new string(chars);
        }

        /// <summary>
        /// A label as it is shown: its first letter in capital.
        /// </summary>
        public static string Style(string label)
        {
            if (string.IsNullOrEmpty(label))
                return label;
            return char.ToUpper(label[0]) + label.Substring(1);
        }

        public static bool IsInt64(string s)
        {
            long value;
            return long.TryParse(s, out value);
        }

        /// <summary>
        /// Syntax check of one e-mail address.
        /// </summary>
        public static bool IsMail(string s)
        {
            return s != null && _Mail.IsMatch(s.Trim());
        }
    }
}
