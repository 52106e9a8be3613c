namespace ManagedReports.DataConnectors
{
    /// <summary>
    /// A field of a report as its connector reads it: its definition, whether the user may see
    /// it, and its detail columns.
    /// </summary>
    public class FieldData
    {
        public FieldData(ConnectorDesc.Field originalDefinition, bool rights, DetailedDataInfo detailedData)
        {
            OriginalDefinition = originalDefinition;
            Rights = rights;
            DetailedData = detailedData;
        }

        public ConnectorDesc.Field OriginalDefinition { get; }

        public bool Rights { get; }

        /// <summary>
        /// The keys of its detail columns; null when it has none.
        /// </summary>
        public DetailedDataInfo DetailedData { get; }
    }
}
