using System;
using System.Data;
using NetworkLayer.Comm;
using TemplateObjet;

namespace RepCommon
{
    /// <summary>
    /// A work of the service's queue, kept as XML until it is due.
    /// </summary>
    public abstract class RepQueuedWork : SerializableXml<RepQueuedWork>
    {
        /// <summary>
        /// Works of one type run at most this many at a time.
        /// </summary>
        public virtual int MaxProcessOfThisType => 1;

        public virtual string ProcessType => GetType().Name;

        /// <summary>
        /// Called when the service takes the work in; false when the work is done already and
        /// is not to be kept.
        /// </summary>
        public virtual bool OnEnqueue(ProgressTraitment traitment, IDbConnection sqlConnection, VNWDaemon daemon)
        {
            return true;
        }

        public abstract void Run(ProgressTraitment workingTraitment, VNWDaemon parentDaemon, DateTime ExecutionDate);

        public virtual string GetWorkTitle()
        {
            return GetType().Name;
        }
    }
}
