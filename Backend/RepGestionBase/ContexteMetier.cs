using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using NetworkLayer.Utilitaires;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepClient;
using RepCommon;
using TemplateObjet;

namespace RepGestionBase
{
    /// <summary>
    /// Context of one business job: the database it works on, its progress and its log.
    /// </summary>
    public class ContexteMetier
    {
        public ContexteMetier(RepConfig config, ProgressTraitment progressTraitment)
        {
            Config = config;
            Pool = config.CreatePool();
            ProgressTraitment = progressTraitment;
            UserParams = new ParamsValues() { LocalComportement = config.LocalComportement };
        }

        /// <summary>
        /// The settings of the service the job works with.
        /// </summary>
        public RepConfig Config { get; }

        public SQLPool Pool { get; }

        /// <summary>
        /// The store the job works for.
        /// </summary>
        public long RepNoMagasin => Config.NoMagasin;

        public ProgressTraitment ProgressTraitment { get; }

        public UnifiedTraitment Logs => ProgressTraitment.Logs;

        /// <summary>
        /// The settings of the user the job runs for.
        /// </summary>
        public ParamsValues UserParams { get; }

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
        public void SQLReader(string sql, SQLDirectReader.DataTraitmentEventHandler onResult)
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
        /// Copies a file into the service's zone folder, under the given relative name.
        /// </summary>
        public void SendFilesToReplicateur(string localPath, string remoteRelativeName)
        {
            var target = Path.Combine(Config.ZonePath, remoteRelativeName);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(localPath, target, true);
        }

        /// <summary>
        /// Gives a work to the service, to run as soon as it can.
        /// </summary>
        public void EnqueueWork(RepQueuedWork work)
        {
            EnqueueWork(work, DateTime.UtcNow);
        }

        /// <summary>
        /// Gives a work to the service, not to run before the given time (UTC). The service takes
        /// it in (OnEnqueue) at its next round.
        /// </summary>
        public void EnqueueWork(RepQueuedWork work, DateTime notBeforeUtc)
        {
            ExecuteNonQuery("INSERT INTO rep_queued_work (type, xml, due) VALUES (@p0, @p1, @p2)", work.ProcessType, work.ToXml(), notBeforeUtc);
        }

        /// <summary>
        /// The first column of every row, as numbers.
        /// </summary>
        public List<long> SqlQueryListInt64(string sql)
        {
            var list = new List<long>();
            SQLReader(sql, delegate (SQLReaderResult result)
            {
                list.Add(Convert.ToInt64(result.DataReader.GetValue(0), CultureInfo.InvariantCulture));
            });
            return list;
        }

        public NoReturns SendToReplicateur(RepJob job)
        {
            return SendToReplicateur(job.Instructions, RepPriorities.Asap, JobTypes.Object);
        }

        public NoReturns SendToReplicateur(Instruction instruction, RepPriorities priority, JobTypes jobType)
        {
            return SendToReplicateur(new Instructions() { instruction }, priority, jobType);
        }

        /// <summary>
        /// Applies a job's instructions to the database, in one transaction (the business
        /// object's one when it opened one), and gives back the job's number and generated keys.
        /// An empty job is not sent. Spreading the changes to other sites is not rebuilt here.
        /// </summary>
        public NoReturns SendToReplicateur(Instructions instructions, RepPriorities priority, JobTypes jobType)
        {
            var returns = new NoReturns();
            if (instructions.Count == 0)
                return returns;
            bool own = _Transaction == null;
            if (own)
                BeginTransaction();
            try
            {
                returns.NoJob = Convert.ToInt64(Execute("SELECT nextval('rep_job_seq')", command => command.ExecuteScalar()));
                foreach (var instruction in instructions)
                {
                    if (instruction.Erreur)
                        Execute(null, command => { instruction.Apply(command, returns); return null; });
                    else
                    {
                        // An error to ignore is rolled back alone, the rest of the job goes on.
                        Execute("SAVEPOINT instruction", command => command.ExecuteNonQuery());
                        try
                        {
                            Execute(null, command => { instruction.Apply(command, returns); return null; });
                        }
                        catch (Npgsql.PostgresException)
                        {
                            Execute("ROLLBACK TO SAVEPOINT instruction", command => command.ExecuteNonQuery());
                        }
                    }
                }
                if (own)
                    EndTransaction(true);
            }
            catch
            {
                if (own)
                    EndTransaction(false);
                throw;
            }
            return returns;
        }

        private object Execute(string sql, Func<IDbCommand, object> run)
        {
            using (IDbCommand command = _Connection.CreateCommand())
            {
                command.Transaction = _Transaction;
                if (sql != null)
                    command.CommandText = sql;
                return run(command);
            }
        }

        private IDbConnection _Connection;
        private IDbTransaction _Transaction;

        /// <summary>
        /// Opens the transaction in which the jobs sent until EndTransaction are applied.
        /// </summary>
        internal void BeginTransaction()
        {
            _Connection = Pool.GetConnection(ProgressTraitment);
            _Transaction = _Connection.BeginTransaction();
        }

        internal void EndTransaction(bool commit)
        {
            try
            {
                if (commit)
                    _Transaction.Commit();
                else
                    _Transaction.Rollback();
            }
            finally
            {
                _Transaction.Dispose();
                Pool.Delock(_Connection);
                _Transaction = null;
                _Connection = null;
            }
        }

        /// <summary>
        /// Runs a statement whose values go as parameters (@p0, @p1...).
        /// </summary>
        internal int ExecuteNonQuery(string sql, params object[] values)
        {
            IDbConnection connection = Pool.GetConnection(ProgressTraitment);
            try
            {
                using (IDbCommand command = Command(connection, sql, values))
                    return command.ExecuteNonQuery();
            }
            finally
            {
                Pool.Delock(connection);
            }
        }

        private static IDbCommand Command(IDbConnection connection, string sql, object[] values)
        {
            IDbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                IDbDataParameter parameter = command.CreateParameter();
                parameter.ParameterName = "p" + i;
                parameter.Value = values[i];
                command.Parameters.Add(parameter);
            }
            return command;
        }

        /// <summary>
        /// The rows of a query whose values go as parameters (@p0, @p1...), each as its columns'
        /// values (null for SQL NULL).
        /// </summary>
        internal List<Dictionary<string, object>> ReadRows(string sql, params object[] values)
        {
            var rows = new List<Dictionary<string, object>>();
            IDbConnection connection = Pool.GetConnection(ProgressTraitment);
            try
            {
                using (IDbCommand command = Command(connection, sql, values))
                {
                    using (IDataReader reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            var row = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            rows.Add(row);
                        }
                }
            }
            finally
            {
                Pool.Delock(connection);
            }
            return rows;
        }
    }
}
