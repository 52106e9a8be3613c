using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Filters
{
    /// <summary>
    /// A part of a filter of reports, and what it reads of the queries it filters.
    /// </summary>
    public class FilterComponent
    {
        private static readonly Regex _TableRegex = new Regex(@"(?:\bfrom\b|\bjoin\b|,)\s*(?!as\b)([A-Za-z_][\w.]*)(?:\s+(?:as\s+)?(?!(?:on|using|left|right|inner|outer|full|cross|natural|join|where|group|order)\b)([A-Za-z_]\w*))?", RegexOptions.IgnoreCase);

        private static readonly Regex _EndRegex = new Regex(@"\b(where|group\s+by|order\s+by|having|limit|union)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// The tables of a text that starts with " FROM ", with their aliases; what stands in
        /// parentheses (sub-queries, conditions) and after the WHERE is left out.
        /// </summary>
        public static Extractor.TableFromQuery[] ExtractTablesFromQuery(string query)
        {
            StringBuilder masked = new StringBuilder(query.Length);
            int depth = 0;
            foreach (char c in query)
            {
                if (c == '(')
                    depth++;
                masked.Append(depth == 0 ? c : ' ');
                if (c == ')' && depth > 0)
                    depth--;
            }
            string text = masked.ToString();
            Match end = _EndRegex.Match(text);
            if (end.Success)
                text = text.Substring(0, end.Index);
            List<Extractor.TableFromQuery> tables = new List<Extractor.TableFromQuery>();
            foreach (Match match in _TableRegex.Matches(text))
            {
                string table = match.Groups[1].Value;
                tables.Add(new Extractor.TableFromQuery(table, match.Groups[2].Success ? match.Groups[2].Value : table));
            }
            return tables.ToArray();
        }
    }
}
