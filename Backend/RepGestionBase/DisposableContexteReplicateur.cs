using System;
using System.Data;
using TemplateObjet;

namespace RepGestionBase
{
    /// <summary>
    /// A context of the service for the time of one piece of system work; without a connection
    /// given, it borrows one from the service's pool and gives it back when disposed.
    /// </summary>
    public class DisposableContexteReplicateur : ContexteReplicateur, IDisposable
    {
        private readonly bool _Borrowed;

        private DisposableContexteReplicateur(ProgressTraitment traitment, ReplicationDaemon daemon, IDbConnection connection)
            : base(traitment, daemon.Environment, connection ?? daemon.SqlPool.GetConnection(traitment))
        {
            _Borrowed = connection == null;
        }

        /// <param name="utilisateur">the user the context acts for; the service acts for none</param>
        public static DisposableContexteReplicateur Init(ProgressTraitment traitment, ReplicationDaemon daemon, object utilisateur, IDbConnection sqlConnection = null)
        {
            return new DisposableContexteReplicateur(traitment, daemon, sqlConnection);
        }

        public void Dispose()
        {
            if (_Borrowed && SqlConnection != null)
                Daemon.SqlPool.Delock(SqlConnection);
            SqlConnection = null;
        }
    }
}
