using System.Data;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Inserts a row whose key no_table the replicator generates.
    /// </summary>
    public class InstructionInsert : Instruction
    {
        private readonly Fields _Fields;

        public InstructionInsert(string table, Field[] fields)
            : base(table)
        {
            _Fields = new Fields(fields);
        }

        internal override void Apply(IDbCommand command, NoReturns returns)
        {
            Insert(command, Table, _Fields, returns);
        }
    }
}
