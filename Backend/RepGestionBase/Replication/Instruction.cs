using System;
using System.Data;
using Npgsql;
using NpgsqlTypes;
using RepMetier;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// A change of data, applied to the database by the replicator. Field values may be a magic
    /// number, standing for the key generated for a new row, or "%nil%" for NULL.
    /// </summary>
    public abstract class Instruction
    {
        protected Instruction(string table)
        {
            Table = table;
        }

        public string Table { get; }

        /// <summary>
        /// False when an error of this instruction is to be ignored.
        /// </summary>
        public bool Erreur { get; set; } = true;

        /// <summary>
        /// True when the change is not to be spread to the other sites (it never is here).
        /// </summary>
        public bool DNRAM { get; set; }

        internal abstract void Apply(IDbCommand command, NoReturns returns);

        /// <summary>
        /// Adds a parameter for a field's value. A text goes untyped, so the server reads it as the
        /// column's type ("12" into a bigint).
        /// </summary>
        protected static string AddParameter(IDbCommand command, object value)
        {
            var parameter = (NpgsqlParameter)command.CreateParameter();
            parameter.ParameterName = "p" + command.Parameters.Count;
            parameter.Value = Resolve(value) ?? DBNull.Value;
            if (parameter.Value is string)
                parameter.NpgsqlDbType = NpgsqlDbType.Unknown;
            command.Parameters.Add(parameter);
            return "@" + parameter.ParameterName;
        }

        /// <summary>
        /// The value to write: the key a magic number stands for, NULL for "%nil%".
        /// </summary>
        protected static object Resolve(object value)
        {
            var magic = value as MagicNumber;
            if (magic != null)
            {
                if (magic.No == null)
                    throw new InvalidOperationException("numéro magique non résolu");
                return magic.No.Value;
            }
            return "%nil%".Equals(value) ? null : value;
        }

        /// <summary>
        /// Inserts a row with a generated key, which the magic number of its key field (if any)
        /// then stands for.
        /// </summary>
        protected static long Insert(IDbCommand command, string table, Fields fields, NoReturns returns)
        {
            var key = "no_" + table;
            var columns = new System.Collections.Generic.List<string>();
            var values = new System.Collections.Generic.List<string>();
            MagicNumber magic = null;
            command.Parameters.Clear();
            foreach (var field in fields)
            {
                if (field.Name == key && field.Value is MagicNumber)
                {
                    magic = (MagicNumber)field.Value;
                    continue;
                }
                columns.Add(field.Name);
                values.Add(AddParameter(command, field.Value));
            }
            command.CommandText = columns.Count == 0
                ? string.Format("INSERT INTO {0} DEFAULT VALUES RETURNING {1}", table, key)
                : string.Format("INSERT INTO {0} ({1}) VALUES ({2}) RETURNING {3}", table, string.Join(", ", columns), string.Join(", ", values), key);
            var no = Convert.ToInt64(command.ExecuteScalar());
            if (magic != null)
                magic.No = no;
            returns.Add(table, no);
            return no;
        }

        /// <summary>
        /// UPDATE table SET fields WHERE condition (SQL text with the parameters already added).
        /// </summary>
        protected static void Update(IDbCommand command, string table, Fields fields, string condition)
        {
            var sets = new System.Collections.Generic.List<string>();
            foreach (var field in fields)
                sets.Add(field.Name + " = " + AddParameter(command, field.Value));
            if (sets.Count == 0)
                return;
            command.CommandText = string.Format("UPDATE {0} SET {1} WHERE {2}", table, string.Join(", ", sets), condition);
            command.ExecuteNonQuery();
        }
    }
}
