/*
 * Deletes the rows of a table that match a condition given as SQL text; the text goes into the
 * statement as it is, with no parameters.
 */
using System.Data;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// DELETE FROM table WHERE condition (SQL text).
    /// </summary>
    public class InstructionDeleteWithCondition : Instruction
    {
        private readonly string _Condition;

        public InstructionDeleteWithCondition(string table, string condition)
            : base(table)
        {
            _Condition = condition;
        }

        internal override void Apply(IDbCommand command, NoReturns returns)
        {
            // A condition that matches no row is not an error; no row is deleted.
            command.CommandText = string.Format("DELETE FROM {0} WHERE {1}", Table, _Condition);
            command.ExecuteNonQuery();
        }
    }
}
