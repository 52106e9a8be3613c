namespace RepCommon.Constantes
{
    /// <summary>
    /// Kind of a replication job.
    /// </summary>
    public enum JobTypes
    {
        _1_PriseDeCommande = 1
    }
}
