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

        private InfoTables _BaseSchema;

        /// <summary>
        /// The columns of the database's tables.
        /// </summary>
        public InfoTables BaseSchema => _BaseSchema ?? (_BaseSchema = new InfoTables(this));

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
