using System.Data;

namespace RepGestionSQL
{
    /// <summary>
    /// What a query hands to its callback: the reader of its rows.
    /// </summary>
    public class SQLReaderResult
    {
        internal SQLReaderResult(IDataReader reader)
        {
            DataReader = new LenientDataReader(reader);
        }

        public IDataReader DataReader { get; }
    }
}
