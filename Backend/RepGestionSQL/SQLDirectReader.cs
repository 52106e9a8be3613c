using System.Data;
using TemplateObjet;

namespace RepGestionSQL
{
    /// <summary>
    /// A query run on a pooled connection: Execute hands the open reader once to each
    /// DatasTraitment handler, which reads the rows itself, then closes the reader and gives the
    /// connection back.
    /// </summary>
    public class SQLDirectReader
    {
        public delegate void DatasTraitmentHandler(SQLDirectReader reader, SQLReaderResult result);

        public event DatasTraitmentHandler DatasTraitment;

        private readonly SQLPool _Pool;
        private readonly string _Sql;

        public SQLDirectReader(SQLPool pool, string sql)
        {
            _Pool = pool;
            _Sql = sql;
        }

        public void Execute(ProgressTraitment traitment)
        {
            IDbConnection connection = _Pool.GetConnection(traitment);
            try
            {
                using (IDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = _Sql;
                    using (IDataReader reader = command.ExecuteReader())
                        DatasTraitment?.Invoke(this, new SQLReaderResult(reader));
                }
            }
            finally
            {
                _Pool.Delock(connection);
            }
        }
    }
}
