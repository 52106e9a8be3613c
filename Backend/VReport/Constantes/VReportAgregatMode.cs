namespace VReport.Constantes
{
    /// <summary>
    /// How a report column aggregates the values of its rows.
    /// </summary>
    public enum VReportAgregatMode
    {
        AGMODE_NONE,
        AGMODE_SUM,
        AGMODE_AVG,
        AGMODE_MIN,
        AGMODE_MAX
    }
}
