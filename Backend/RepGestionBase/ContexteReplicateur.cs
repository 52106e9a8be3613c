using System;
using System.Data;
using logger;
using TemplateObjet;

namespace RepGestionBase
{
    /// <summary>
    /// The context of a job run inside the service, on the service's connection.
    /// </summary>
    public class ContexteReplicateur : ContexteMetier
    {
        public ContexteReplicateur(ProgressTraitment traitment, RepEnvironment environment, IDbConnection connection)
            : base(environment.Daemon.Config, traitment)
        {
            RepEnvironment = environment;
            SqlConnection = connection;
        }

        public RepEnvironment RepEnvironment { get; }

        public ReplicationDaemon Daemon => RepEnvironment.Daemon;

        public IDbConnection SqlConnection { get; protected set; }

        public RepRights Rights { get; } = new RepRights();

        /// <summary>
        /// The context's lines go to the log too, or to it alone when exclusive, until the result
        /// is disposed.
        /// </summary>
        public IDisposable UseLog(ULog log, bool exclusive)
        {
            return Logs.Use(log, exclusive);
        }
    }
}
