namespace RepGestionBase.Replication
{
    /// <summary>
    /// A job of the replicator.
    /// </summary>
    public class RepJob
    {
        /// <summary>
        /// Where an operation applies: on this site's database.
        /// </summary>
        public enum OperationWay
        {
            WayLocal
        }
    }
}
