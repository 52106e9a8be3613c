namespace RepGestionBase.Replication
{
    /// <summary>
    /// Inserts a row whose key no_table the replicator generates; a magic number given for that
    /// key then stands for it in the instructions that follow. The insert of InstructionInsert,
    /// under the name the business objects use.
    /// </summary>
    public class InsInsertMagic : InstructionInsert
    {
        public InsInsertMagic(string table, params Field[] fields)
            : base(table, fields)
        {
        }
    }
}
