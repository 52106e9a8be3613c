namespace RepCommon.Constantes
{
    /// <summary>
    /// Priority of a job in the replication queue.
    /// </summary>
    public enum RepPriorities
    {
        _2_UserRealTime = 2
    }
}
