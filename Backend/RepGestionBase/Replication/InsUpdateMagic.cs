using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Updates the row no_table = keyValue; its values may be magic numbers or "%nil%". The
    /// update of InstructionUpdate, under the name the business objects use.
    /// </summary>
    public class InsUpdateMagic : InstructionUpdate
    {
        public InsUpdateMagic(string table, IEnumerable<Field> fields, string keyValue)
            : base(table, fields, keyValue)
        {
        }
    }
}
