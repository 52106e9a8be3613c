namespace RepCommon
{
    /// <summary>
    /// Errors of the replication and scheduling services.
    /// </summary>
    public enum UPCError
    {
        ReplicationDataError = 0x01000001,
        CronTabNotAllowed = 0x01000002
    }
}
