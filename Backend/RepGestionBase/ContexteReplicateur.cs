using System.Data;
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
    }
}
