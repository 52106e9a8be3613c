using System;
using System.Data;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// A change of data, applied to the database by the replicator.
    /// </summary>
    public abstract class Instruction
    {
        internal abstract void Apply(IDbCommand command);

        protected static void AddParameter(IDbCommand command, string name, object value)
        {
            IDbDataParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }
}
