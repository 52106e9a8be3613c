using System.Data;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Inserts a row whose key no_table the replicator generates; a magic number given for that
    /// key then stands for it in the instructions that follow.
    /// </summary>
    public class InsInsertMagic : Instruction
    {
        private readonly Fields _Fields;

        public InsInsertMagic(string table, params Field[] fields)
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
