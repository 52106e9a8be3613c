/*
 * Updates the fields of one row found by its key, no_ followed by the table name, through
 * Instruction.Update.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// UPDATE table SET field = value, ... WHERE no_table = no.
    /// </summary>
    public class InstructionUpdate : Instruction
    {
        private readonly Fields _Fields;
        private readonly string _No;

        public InstructionUpdate(string table, IEnumerable<Field> fields, string no)
            : base(table)
        {
            _Fields = new Fields(fields);
            _No = no;
        }

        internal override void Apply(IDbCommand command, NoReturns returns)
        {
            // The key is added as a parameter before the fields; _No is parsed only here, when
            // applied. With no fields, Update returns without running anything.
            var key = AddParameter(command, long.Parse(_No, CultureInfo.InvariantCulture));
            Update(command, Table, _Fields, "no_" + Table + " = " + key);
        }
    }
}
