namespace RepGestionBase.Replication
{
    /// <summary>
    /// A job of the replicator: its instructions, its priority and its kind.
    /// </summary>
    public class RepJob
    {
        public RepJob(Instruction instruction)
        {
            Instructions.Add(instruction);
        }

        public Instructions Instructions { get; } = new Instructions();

        public RepCommon.Constantes.RepPriorities Priority { get; set; } = RepCommon.Constantes.RepPriorities.Asap;

        public RepCommon.Constantes.JobTypes JobType { get; set; } = RepCommon.Constantes.JobTypes.Object;

        /// <summary>
        /// Where an operation applies: on this site's database.
        /// </summary>
        public enum OperationWay
        {
            WayLocal
        }
    }
}
