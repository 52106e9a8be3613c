using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// UPDATE table SET field = value, ... WHERE no_table = no; the values go as parameters.
    /// </summary>
    public class InstructionUpdate : Instruction
    {
        private readonly string _Table;
        private readonly List<Field> _Fields;
        private readonly string _No;

        public InstructionUpdate(string table, IEnumerable<Field> fields, string no)
        {
            _Table = table;
            _Fields = fields.ToList();
            _No = no;
        }

        internal override void Apply(IDbCommand command)
        {
            var sets = new List<string>();
            for (int i = 0; i < _Fields.Count; i++)
            {
                sets.Add(string.Format("{0} = @p{1}", _Fields[i].Name, i));
                AddParameter(command, "p" + i, _Fields[i].Value);
            }
            AddParameter(command, "no", long.Parse(_No, CultureInfo.InvariantCulture));
            command.CommandText = string.Format("UPDATE {0} SET {1} WHERE no_{0} = @no", _Table, string.Join(", ", sets));
            command.ExecuteNonQuery();
        }
    }
}
