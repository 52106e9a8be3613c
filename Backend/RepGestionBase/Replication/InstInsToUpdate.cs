/*
 * Inserts one row, or updates the existing one. It finds a unique, non-primary index of the table
 * whose columns all have values among the fields. That index becomes the ON CONFLICT target of a
 * single INSERT statement, so a row that already holds those values gets the other given columns
 * instead of a new row being added.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Inserts the row, or updates the one that already has its values in the columns of a unique
    /// constraint of the table.
    /// </summary>
    public class InstInsToUpdate : Instruction
    {
        private readonly Fields _Fields;

        public InstInsToUpdate(string table, Field[] fields)
            : base(table)
        {
            _Fields = new Fields(fields);
        }

        internal override void Apply(IDbCommand command, NoReturns returns)
        {
            // Lists each column of each unique, non-primary index of the table; the table name
            // goes as an untyped text parameter, which the server casts to regclass.
            command.CommandText = "SELECT i.indexrelid::bigint, a.attname::text FROM pg_index AS i JOIN pg_attribute AS a ON (a.attrelid = i.indrelid AND a.attnum = ANY(i.indkey)) WHERE i.indrelid = " + AddParameter(command, Table) + "::regclass AND i.indisunique AND NOT i.indisprimary";
            var uniques = new List<KeyValuePair<long, string>>();
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    uniques.Add(new KeyValuePair<long, string>(reader.GetInt64(0), reader.GetString(1)));
            // Groups the columns by index and keeps the first index all of whose columns are
            // given. For example, indexes (a) and (b, c) with fields b, c and d pick (b, c). With
            // no such index, First throws InvalidOperationException.
            var key = uniques.GroupBy(u => u.Key, u => u.Value).First(g => g.All(c => _Fields[c] != null)).ToList();

            // Drops the lookup's parameter, so the upsert's parameter names start again from p0.
            command.Parameters.Clear();
            var columns = _Fields.Select(f => f.Name).ToList();
            var values = _Fields.Select(f => AddParameter(command, f.Value)).ToList();
            // Key columns are left out of the SET; when every given column is in the key, the
            // conflict does nothing.
            var updates = columns.Except(key).Select(c => c + " = EXCLUDED." + c).ToList();
            command.CommandText = string.Format("INSERT INTO {0} ({1}) VALUES ({2}) ON CONFLICT ({3}) DO {4}", Table, string.Join(", ", columns), string.Join(", ", values), string.Join(", ", key),
                updates.Count == 0 ? "NOTHING" : "UPDATE SET " + string.Join(", ", updates));
            command.ExecuteNonQuery();
        }
    }
}
