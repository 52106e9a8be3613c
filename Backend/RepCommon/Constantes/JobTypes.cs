namespace RepCommon.Constantes
{
    /// <summary>
    /// Kind of a replication job.
    /// </summary>
    public enum JobTypes
    {
        Object = 0,
        _1_PriseDeCommande = 1,
        PATCH = 2
    }
}
