/*
 * Deletes one row by its key, the column named no_ followed by the table name; the number is
 * parsed when the instruction is built.
 */
using System.Data;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Deletes the row no_table = no.
    /// </summary>
    public class InstructionDelete : Instruction
    {
        private readonly long _No;

        public InstructionDelete(string table, string no)
            : base(table)
        {
            // Parsed with the invariant culture; a text that is not a long throws here, at
            // construction, not when applied.
            _No = long.Parse(no, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal override void Apply(IDbCommand command, NoReturns returns)
        {
            command.CommandText = string.Format("DELETE FROM {0} WHERE no_{0} = {1}", Table, AddParameter(command, _No));
            command.ExecuteNonQuery();
        }
    }
}
