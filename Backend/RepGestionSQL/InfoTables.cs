using System.Collections.Generic;

namespace RepGestionSQL
{
    /// <summary>
    /// The columns of the tables and views of the database (its current schema), read once.
    /// </summary>
    public class InfoTables
    {
        private readonly SQLPool _Pool;
        private HashSet<string> _Columns;

        public InfoTables(SQLPool pool)
        {
            _Pool = pool;
        }

        /// <summary>
        /// Whether the table has that column.
        /// </summary>
        public bool Contains(string table, string column)
        {
            lock (this)
            {
                if (_Columns == null)
                {
                    HashSet<string> columns = new HashSet<string>();
                    new SQLDirectReader(_Pool, "SELECT table_name || '.' || column_name FROM information_schema.columns WHERE table_schema = current_schema()")
                        .OnData((reader, result) =>
                        {
                            while (result.DataReader.Read())
                                columns.Add(result.DataReader.GetString(0));
                        })
                        .Execute(null);
                    _Columns = columns;
                }
            }
            return _Columns.Contains((table + "." + column).ToLowerInvariant());
        }
    }
}
