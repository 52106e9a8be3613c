/*
 * Removes one row by its key, no_ followed by the table name. When the mode allows quarantine, the
 * row is kept and flagged with quarantaine = 1; otherwise it is deleted.
 */
using System.Data;
using System.Globalization;
using RepCommon;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Deletes the row no_table = no: puts it in quarantine when allowed, else removes it.
    /// </summary>
    public class InstructionQuarantaine : Instruction
    {
        private readonly long _No;
        private readonly TypeQuarantaine _Mode;

        public InstructionQuarantaine(string table, string no, TypeQuarantaine mode)
            : base(table)
        {
            _No = long.Parse(no, CultureInfo.InvariantCulture);
            _Mode = mode;
        }

        internal override void Apply(IDbCommand command, NoReturns returns)
        {
            var key = AddParameter(command, _No);
            // Only TypeQuarantaine.Autorise flags the row; any other mode deletes it.
            command.CommandText = _Mode == TypeQuarantaine.Autorise
                ? string.Format("UPDATE {0} SET quarantaine = 1 WHERE no_{0} = {1}", Table, key)
                : string.Format("DELETE FROM {0} WHERE no_{0} = {1}", Table, key);
            command.ExecuteNonQuery();
        }
    }
}
