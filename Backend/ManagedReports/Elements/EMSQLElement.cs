using System.Text.RegularExpressions;
using RepGestionSQL;

namespace ManagedReports.Elements
{
    /// <summary>
    /// An element of reports: a SQL expression over table.column names, and the type of its values.
    /// </summary>
    public class EMSQLElement
    {
        private static readonly Regex _ColumnRegex = new Regex(@"\b([A-Za-z_]\w*)\.([A-Za-z_]\w*)\b");

        public EMSQLElement(string uid, string sql, ElementFieldType type)
        {
            UID = uid;
            SQL = sql;
            Type = type;
        }

        public string UID { get; }

        /// <summary>
        /// The expression, its columns named table.column.
        /// </summary>
        public string SQL { get; }

        public ElementFieldType Type { get; }

        /// <summary>
        /// The expression with each table named by its alias in a FROM (the cache of that FROM),
        /// prefix before each alias; the text "null" when one of its tables is not in the FROM or
        /// one of its columns not in the schema.
        /// </summary>
        public virtual string EquivalentSQLFieldFor(InfoTables schema, string prefix, EMSQLField.EquivalentCache cache)
        {
            bool reachable = true;
            string result = _ColumnRegex.Replace(SQL, match =>
            {
                Filters.Extractor.TableFromQuery table = cache.GetTable(match.Groups[1].Value);
                if (table == null || (schema != null && !schema.Contains(table.Table, match.Groups[2].Value)))
                {
                    reachable = false;
                    return match.Value;
                }
                return prefix + table.Alias + "." + match.Groups[2].Value;
            });
            return reachable ? result : "null";
        }
    }
}
