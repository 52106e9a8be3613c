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

        internal void Add(string table, long no)
        {
            _Generated[table] = no;
        }
    }
}
