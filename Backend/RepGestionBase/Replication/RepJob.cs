namespace RepGestionBase.Replication
{
    /// <summary>
    /// A job of the replicator: its instructions.
    /// </summary>
    public class RepJob
    {
        public RepJob(Instruction instruction)
        {
            Instructions.Add(instruction);
        }

        public Instructions Instructions { get; } = new Instructions();

        /// <summary>
        /// Where an operation applies: on this site's database.
        /// </summary>
        public enum OperationWay
        {
            WayLocal
        }
    }
}
