using System.Collections;
using System.Collections.Generic;
using ManagedReports.Elements;

namespace ManagedReports.DataConnectors
{
    /// <summary>
    /// The detail columns of a field: the element it is split by and its keys, one column each,
    /// in the order they were found.
    /// </summary>
    public class DetailedDataInfo : IEnumerable
    {
        private readonly List<object> _Keys = new List<object>();

        public DetailedDataInfo(int indexDetail, ComputedField detailField, string customSQL)
        {
            IndexDetail = indexDetail;
            DetailField = detailField;
            CustomSQL = customSQL;
        }

        public int IndexDetail { get; }

        public ComputedField DetailField { get; }

        public string CustomSQL { get; }

        public int Count => _Keys.Count;

        /// <summary>
        /// The column of a key; -1 when it has none.
        /// </summary>
        public int GetKeyIndice(object key)
        {
            return _Keys.IndexOf(key);
        }

        /// <summary>
        /// Gives a key the next column, unless it has one.
        /// </summary>
        public void CreateKeyIndice(object key)
        {
            if (!_Keys.Contains(key))
                _Keys.Add(key);
        }

        public IEnumerator GetEnumerator()
        {
            return _Keys.GetEnumerator();
        }
    }
}
