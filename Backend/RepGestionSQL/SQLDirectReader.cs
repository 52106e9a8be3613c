using System.Data;
using TemplateObjet;

namespace RepGestionSQL
{
    /// <summary>
    /// A query run on a given connection, or on one borrowed from a pool: Execute hands the open
    /// reader once to each DatasTraitment handler, which reads the rows itself, then closes the
    /// reader and gives a borrowed connection back.
    /// </summary>
    public class SQLDirectReader
    {
        public delegate void DataTraitmentEventHandler(SQLDirectReader reader, SQLReaderResult result);

        public event DataTraitmentEventHandler DatasTraitment;

        private readonly SQLPool _Pool;
        private readonly IDbConnection _Connection;
        private readonly string _Sql;

        public SQLDirectReader(SQLPool pool, string sql)
        {
            _Pool = pool;
            _Sql = sql;
        }

        public SQLDirectReader(IDbConnection connection, string sql)
        {
            _Connection = connection;
            _Sql = sql;
        }

        /// <summary>
        /// A slot the handlers may share their results through.
        /// </summary>
        public object ContextReturnData { get; set; }

        private ProgressTraitment _Traitment;

        /// <summary>
        /// Throws once the job running the query is cancelled.
        /// </summary>
        public void CancelCheck()
        {
            _Traitment?.CancelCheck();
        }

        public SQLDirectReader OnData(DataTraitmentEventHandler handler)
        {
            DatasTraitment += handler;
            return this;
        }

        public void Execute(ProgressTraitment traitment)
        {
            _Traitment = traitment;
            IDbConnection connection = _Connection ?? _Pool.GetConnection(traitment);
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
                if (_Connection == null)
                    _Pool.Delock(connection);
            }
        }
    }
}
