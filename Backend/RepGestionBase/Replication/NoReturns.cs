using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// What a replication job gave back: its number and the keys generated for the rows it
    /// inserted, by table.
    /// </summary>
    public class NoReturns
    {
        private readonly Dictionary<string, long> _Generated = new Dictionary<string, long>();

        internal long NoJob { get; set; }

        /// <summary>
        /// The key generated for the last row the job inserted into the table; null when none.
        /// </summary>
        public object ReturnNo_Interne(string table)
        {
            long no;
            return _Generated.TryGetValue(table, out no) ? (object)no : null;
        }

        internal void Add(string table, long no)
        {
            _Generated[table] = no;
        }
    }
}
