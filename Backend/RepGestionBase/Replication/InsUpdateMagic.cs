using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Updates the row no_table = keyValue; its values may be magic numbers or "%nil%".
    /// </summary>
    public class InsUpdateMagic : Instruction
    {
        private readonly Fields _Fields;
        private readonly string _KeyValue;

        public InsUpdateMagic(string table, IEnumerable<Field> fields, string keyValue)
            : base(table)
        {
            _Fields = new Fields(fields);
            _KeyValue = keyValue;
        }

        internal override void Apply(IDbCommand command, NoReturns returns)
        {
            var key = AddParameter(command, long.Parse(_KeyValue, CultureInfo.InvariantCulture));
            Update(command, Table, _Fields, "no_" + Table + " = " + key);
        }
    }
}
