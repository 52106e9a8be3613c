namespace RepGestionBase
{
    /// <summary>
    /// Where a service runs: the service itself and the number of its installation (NUR).
    /// </summary>
    public class RepEnvironment
    {
        internal RepEnvironment(ReplicationDaemon daemon)
        {
            Daemon = daemon;
        }

        public ReplicationDaemon Daemon { get; }

        public string NUR => System.Environment.MachineName;
    }
}
