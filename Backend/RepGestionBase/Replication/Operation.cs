using RepCommon.Constantes;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Instructions applied together.
    /// </summary>
    public class Operation
    {
        public Instructions Instructions { get; } = new Instructions();

        /// <summary>
        /// Applies the instructions to the database of the context, in one job.
        /// </summary>
        /// <param name="job">the job the operation belongs to; none here</param>
        public void TraitementOperation(ContexteReplicateur ctx, RepJob job, RepJob.OperationWay way)
        {
            ctx.SendToReplicateur(Instructions, RepPriorities.Asap, JobTypes.Object);
        }
    }
}
