namespace RepCommon.Constantes
{
    /// <summary>
    /// Priority of a job in the replication queue.
    /// </summary>
    public enum RepPriorities
    {
        Asap = 0,
        _2_UserRealTime = 2,
        LOW = 9
    }
}
