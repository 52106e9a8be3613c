using System.Collections.Generic;
using System.Data;
using System.Linq;
using RepMetier;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Writes the whole block of rows of a table linked to one owner (by linkColumn): a row whose
    /// key is known is updated, a new one inserted, and the owner's other rows are deleted.
    /// </summary>
    public class InstBlockLienMagic : Instruction
    {
        private readonly Fields[] _Rows;
        private readonly string _LinkColumn;

        public InstBlockLienMagic(string table, Fields[] rows, string linkColumn)
            : base(table)
        {
            _Rows = rows;
            _LinkColumn = linkColumn;
        }

        internal override void Apply(IDbCommand command, NoReturns returns)
        {
            var key = "no_" + Table;
            var kept = new List<long>();
            foreach (var row in _Rows)
            {
                command.Parameters.Clear();
                var keyValue = row[key]?.Value;
                var magic = keyValue as MagicNumber;
                if (keyValue == null || (magic != null && magic.No == null))
                {
                    kept.Add(Insert(command, Table, row, returns));
                    continue;
                }
                var no = (long)Resolve(keyValue);
                kept.Add(no);
                Update(command, Table, new Fields(row.Where(f => f.Name != key)), key + " = " + AddParameter(command, no));
            }
            command.Parameters.Clear();
            var link = AddParameter(command, _Rows[0][_LinkColumn].Value);
            command.CommandText = string.Format("DELETE FROM {0} WHERE {1} = {2} AND NOT ({3} = ANY({4}))", Table, _LinkColumn, link, key, AddParameter(command, kept.ToArray()));
            command.ExecuteNonQuery();
        }
    }
}
