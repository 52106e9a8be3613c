namespace Filters
{
    /// <summary>
    /// What is read out of the text of a query.
    /// </summary>
    public static class Extractor
    {
        /// <summary>
        /// A table of a FROM and its alias (the table's name when it has none).
        /// </summary>
        public class TableFromQuery
        {
            public TableFromQuery(string table, string alias)
            {
                Table = table;
                Alias = alias;
            }

            public string Table { get; }

            public string Alias { get; }
        }
    }
}
