using System;
using System.Data;
using System.Linq;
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

        /// <param name="noProfil">the profile the context acts for; null for the service itself</param>
        public static DisposableContexteReplicateur Init(ProgressTraitment traitment, ReplicationDaemon daemon, string noProfil, IDbConnection sqlConnection = null)
        {
            var ctx = new DisposableContexteReplicateur(traitment, daemon, sqlConnection);
            if (!string.IsNullOrEmpty(noProfil))
            {
                ctx.UserParams.No_Profil = noProfil;
                ctx.UserParams.Username = ctx.ReadRows("SELECT utilisateur FROM profil WHERE no_profil = @p0", long.Parse(noProfil)).Select(r => (string)r["utilisateur"]).FirstOrDefault() ?? "";
            }
            return ctx;
        }

        public void Dispose()
        {
            if (_Borrowed && SqlConnection != null)
                Daemon.SqlPool.Delock(SqlConnection);
            SqlConnection = null;
        }
    }
}
