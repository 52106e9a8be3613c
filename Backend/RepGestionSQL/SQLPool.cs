using System;
using System.Data;
using Npgsql;
using TemplateObjet;

namespace RepGestionSQL
{
    /// <summary>
    /// Lends open connections to the PostgreSQL database; Delock gives one back. Npgsql keeps the
    /// physical connections pooled.
    /// </summary>
    public class SQLPool
    {
        private readonly string _ConnectionString;

        public SQLPool(string connectionString)
        {
            _ConnectionString = connectionString;
        }

        /// <summary>
        /// The database named by PGHOST, PGPORT, PGDATABASE, PGUSER and PGPASSWORD, each with the
        /// default of the README (127.0.0.1, 5432, backend, backend, backend).
        /// </summary>
        public static SQLPool FromEnvironment()
        {
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = Environment.GetEnvironmentVariable("PGHOST") ?? "127.0.0.1",
                Port = int.Parse(Environment.GetEnvironmentVariable("PGPORT") ?? "5432"),
                Database = Environment.GetEnvironmentVariable("PGDATABASE") ?? "backend",
                Username = Environment.GetEnvironmentVariable("PGUSER") ?? "backend",
                Password = Environment.GetEnvironmentVariable("PGPASSWORD") ?? "backend"
            };
            return new SQLPool(builder.ConnectionString);
        }

        public IDbConnection GetConnection(ProgressTraitment traitment)
        {
            traitment?.CancelCheck();
            var connection = new NpgsqlConnection(_ConnectionString);
            connection.Open();
            return connection;
        }

        public void Delock(IDbConnection connection)
        {
            connection.Dispose();
        }
    }
}
