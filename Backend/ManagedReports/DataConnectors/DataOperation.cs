namespace ManagedReports.DataConnectors
{
    /// <summary>
    /// How the values of a report field are combined.
    /// </summary>
    public enum DataOperation
    {
        Unique,
        Sum,
        Avg,
        Min,
        Max,
        Count
    }
}
