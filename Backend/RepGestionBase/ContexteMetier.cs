using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using NetworkLayer.Utilitaires;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;

namespace RepGestionBase
{
    /// <summary>
    /// Context of one business job: the database it works on, its progress and its log.
    /// </summary>
    public class ContexteMetier
    {
        public ContexteMetier(SQLPool pool, ProgressTraitment progressTraitment)
        {
            Pool = pool;
            ProgressTraitment = progressTraitment;
        }

        public SQLPool Pool { get; }

        public ProgressTraitment ProgressTraitment { get; }

        public UnifiedTraitment Logs => ProgressTraitment.Logs;

        /// <summary>
        /// Calls onRow once per row, the reader standing on that row.
        /// </summary>
        public void SQLReader(string sql, Action<SQLReaderResult> onRow)
        {
            SQLReader(sql, delegate (SQLDirectReader reader, SQLReaderResult result)
            {
                while (result.DataReader.Read())
                    onRow(result);
            });
        }

        /// <summary>
        /// Calls onResult once with the reader before its first row; the reader is closed after,
        /// even with rows left unread.
        /// </summary>
        public void SQLReader(string sql, SQLDirectReader.DatasTraitmentHandler onResult)
        {
            var query = new SQLDirectReader(Pool, sql);
            query.DatasTraitment += onResult;
            query.Execute(ProgressTraitment);
        }

        /// <summary>
        /// Maps the values of one column to those of another; a later row replaces an earlier one
        /// with the same key.
        /// </summary>
        public Dictionary<K, V> SqlQueryMap<K, V>(string sql, int keyColumn, int valueColumn)
        {
            var map = new Dictionary<K, V>();
            SQLReader(sql, delegate (SQLReaderResult result)
            {
                var key = (K)Convert.ChangeType(result.DataReader.GetValue(keyColumn), typeof(K), CultureInfo.InvariantCulture);
                var value = result.DataReader.GetValue(valueColumn);
                map[key] = value is DBNull ? default(V) : (V)Convert.ChangeType(value, typeof(V), CultureInfo.InvariantCulture);
            });
            return map;
        }

        /// <summary>
        /// Applies the instruction to the database in one transaction. Spreading it to other sites
        /// is not rebuilt here.
        /// </summary>
        public void SendToReplicateur(Instruction instruction, RepPriorities priority, JobTypes jobType)
        {
            IDbConnection connection = Pool.GetConnection(ProgressTraitment);
            try
            {
                using (IDbTransaction transaction = connection.BeginTransaction())
                {
                    using (IDbCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        instruction.Apply(command);
                    }
                    transaction.Commit();
                }
            }
            finally
            {
                Pool.Delock(connection);
            }
        }
    }
}
