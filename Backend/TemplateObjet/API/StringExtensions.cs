using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TemplateObjet.API
{
    public static class StringExtensions
    {
        /// <summary>
        /// Whether the number, without its spaces, dots and dashes, matches the pattern; no pattern
        /// matches nothing.
        /// </summary>
        public static bool IsPhone(this string numero, string pattern)
        {
            if (string.IsNullOrEmpty(pattern) || numero == null)
                return false;
            return Regex.IsMatch(Regex.Replace(numero, @"[\s.\-]", ""), pattern);
        }

        /// <summary>
        /// The first text that is neither null nor empty, else null.
        /// </summary>
        public static string PremiereChaineNonVide(this IEnumerable<string> values)
        {
            return values.FirstOrDefault(v => !string.IsNullOrEmpty(v));
        }
    }
}
