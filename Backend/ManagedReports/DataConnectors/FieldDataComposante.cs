using ManagedReports.Elements;

namespace ManagedReports.DataConnectors
{
    /// <summary>
    /// What a connector computes for a field: its element, the operation that combines its
    /// values, and its place in a row's values.
    /// </summary>
    public class FieldDataComposante
    {
        public FieldDataComposante(FieldData parent, EMSQLElement element, DataOperation operation, int dataIndex)
        {
            Parent = parent;
            Element = element;
            Operation = operation;
            DataIndex = dataIndex;
        }

        protected FieldDataComposante(FieldDataComposante original)
            : this(original.Parent, original.Element, original.Operation, original.DataIndex)
        {
        }

        public FieldData Parent { get; }

        public EMSQLElement Element { get; }

        public DataOperation Operation { get; }

        public int DataIndex { get; }
    }
}
