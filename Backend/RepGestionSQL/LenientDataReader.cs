/*
 * Wraps the provider's reader that SQLReaderResult hands to each query callback, so a handler can
 * read text or a count without matching the column's exact SQL type; InfoTables reads its column
 * names this way. Only GetString and GetInt32 behave differently, and every other member forwards
 * to the wrapped reader, so closing or disposing the wrapper closes the provider's reader too.
 */
using System;
using System.Data;
using System.Globalization;

namespace RepGestionSQL
{
    /// <summary>
    /// The reader callers get: GetString gives null for SQL NULL and the text of any other value,
    /// GetInt32 converts (e.g. a bigint COUNT); everything else is the provider's.
    /// </summary>
    internal sealed class LenientDataReader : IDataReader
    {
        private readonly IDataReader _Inner;

        internal LenientDataReader(IDataReader inner)
        {
            _Inner = inner;
        }

        public string GetString(int i)
        {
            // Goes through GetValue instead of the provider's GetString, so an integer column
            // holding 42 gives "42" rather than a cast error. The invariant culture writes a
            // decimal such as 1.5 with a dot, whatever the current thread culture.
            var value = _Inner.GetValue(i);
            return value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A bigint COUNT of 7 comes back as a long and converts to 7. A value outside the int
        /// range throws OverflowException, and unlike GetString, a SQL NULL (DBNull) throws
        /// InvalidCastException.
        /// </summary>
        public int GetInt32(int i) => Convert.ToInt32(_Inner.GetValue(i), CultureInfo.InvariantCulture);

        public object this[int i] => _Inner[i];
        public object this[string name] => _Inner[name];
        public int Depth => _Inner.Depth;
        public bool IsClosed => _Inner.IsClosed;
        public int RecordsAffected => _Inner.RecordsAffected;
        public int FieldCount => _Inner.FieldCount;
        public void Close() => _Inner.Close();
        public void Dispose() => _Inner.Dispose();
        public DataTable GetSchemaTable() => _Inner.GetSchemaTable();
        public bool NextResult() => _Inner.NextResult();
        public bool Read() => _Inner.Read();
        public bool GetBoolean(int i) => _Inner.GetBoolean(i);
        public byte GetByte(int i) => _Inner.GetByte(i);
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => _Inner.GetBytes(i, fieldOffset, buffer, bufferoffset, length);
        public char GetChar(int i) => _Inner.GetChar(i);
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => _Inner.GetChars(i, fieldoffset, buffer, bufferoffset, length);
        public IDataReader GetData(int i) => _Inner.GetData(i);
        public string GetDataTypeName(int i) => _Inner.GetDataTypeName(i);
        public DateTime GetDateTime(int i) => _Inner.GetDateTime(i);
        public decimal GetDecimal(int i) => _Inner.GetDecimal(i);
        public double GetDouble(int i) => _Inner.GetDouble(i);
        public Type GetFieldType(int i) => _Inner.GetFieldType(i);
        public float GetFloat(int i) => _Inner.GetFloat(i);
        public Guid GetGuid(int i) => _Inner.GetGuid(i);
        public short GetInt16(int i) => _Inner.GetInt16(i);
        public long GetInt64(int i) => _Inner.GetInt64(i);
        public string GetName(int i) => _Inner.GetName(i);
        public int GetOrdinal(string name) => _Inner.GetOrdinal(name);
        public object GetValue(int i) => _Inner.GetValue(i);
        public int GetValues(object[] values) => _Inner.GetValues(values);
        public bool IsDBNull(int i) => _Inner.IsDBNull(i);
    }
}
