using System.Data;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Deletes the row no_table = no.
    /// </summary>
    internal class InstructionDelete : Instruction
    {
        private readonly long _No;

        internal InstructionDelete(string table, long no)
            : base(table)
        {
            _No = no;
        }

        internal override void Apply(IDbCommand command, NoReturns returns)
        {
            command.CommandText = string.Format("DELETE FROM {0} WHERE no_{0} = {1}", Table, AddParameter(command, _No));
            command.ExecuteNonQuery();
        }
    }
}
