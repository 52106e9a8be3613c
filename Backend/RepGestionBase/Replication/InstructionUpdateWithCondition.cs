using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// UPDATE table SET values WHERE condition, the condition's {0}, {1}... taking the values of
    /// conditionArgs (the format holds the quotes).
    /// </summary>
    public class InstructionUpdateWithCondition : Instruction
    {
        private readonly Fields _Values;
        private readonly string _Condition;
        private readonly Field[] _ConditionArgs;

        /// <param name="propagate">whether the change also goes to the other sites; spreading is
        /// not rebuilt here</param>
        public InstructionUpdateWithCondition(string table, Field[] values, string condition, Field[] conditionArgs, bool propagate)
            : base(table)
        {
            _Values = new Fields(values);
            _Condition = condition;
            _ConditionArgs = conditionArgs;
        }

        internal override void Apply(IDbCommand command, NoReturns returns)
        {
            var args = _ConditionArgs.Select(a => (object)System.Convert.ToString(Resolve(a.Value), System.Globalization.CultureInfo.InvariantCulture)?.Replace("'", "''")).ToArray();
            Update(command, Table, _Values, string.Format(_Condition, args));
        }
    }
}
