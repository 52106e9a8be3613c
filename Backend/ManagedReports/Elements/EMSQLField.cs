using System.Collections.Generic;
using Filters;

namespace ManagedReports.Elements
{
    /// <summary>
    /// An element that is one column, table.column.
    /// </summary>
    public class EMSQLField : EMSQLElement
    {
        public EMSQLField(string sqlField)
            : base(sqlField, sqlField, ElementFieldType.TEXTE)
        {
        }

        /// <summary>
        /// The tables of a FROM body (without the keyword) and their aliases.
        /// </summary>
        public static EquivalentCache PrepareEquivalentSQLFieldFor(string join)
        {
            return new EquivalentCache(FilterComponent.ExtractTablesFromQuery(" FROM " + join));
        }

        /// <summary>
        /// The tables of one FROM, by name: the first place a table stands in it.
        /// </summary>
        public class EquivalentCache
        {
            private readonly Dictionary<string, Extractor.TableFromQuery> _Tables = new Dictionary<string, Extractor.TableFromQuery>();

            internal EquivalentCache(Extractor.TableFromQuery[] tables)
            {
                foreach (Extractor.TableFromQuery table in tables)
                {
                    if (!_Tables.ContainsKey(table.Table.ToLowerInvariant()))
                        _Tables.Add(table.Table.ToLowerInvariant(), table);
                }
            }

            /// <summary>
            /// Whether every table given stands in the FROM.
            /// </summary>
            public bool ContainsAll(Extractor.TableFromQuery[] tables)
            {
                foreach (Extractor.TableFromQuery table in tables)
                {
                    if (!_Tables.ContainsKey(table.Table.ToLowerInvariant()))
                        return false;
                }
                return true;
            }

            /// <summary>
            /// The table of that name in the FROM, null when it is not there.
            /// </summary>
            public Extractor.TableFromQuery GetTable(string table)
            {
                Extractor.TableFromQuery found;
                return _Tables.TryGetValue(table.ToLowerInvariant(), out found) ? found : null;
            }
        }
    }
}
