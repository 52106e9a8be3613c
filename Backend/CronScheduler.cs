using System.Linq;
using norroZo.Utilitaire;
using RepGestionBase;
using TemplateObjet;

namespace Backend
{
    /// <summary>
    /// The scheduler of the service: at each round it loads the tasks of its replicator (and of
    /// none) from crontab and runs those whose time has come; it also runs the tasks the query
    /// "LAUNCHCRON new" asks for.
    /// </summary>
    internal class CronScheduler
    {
        private readonly ReplicationDaemon _Daemon;

        internal CronScheduler(ReplicationDaemon daemon)
        {
            _Daemon = daemon;
            daemon.EvRound += d => RunDueTasks();
            daemon.AddQueryHandler("LAUNCHCRON new", Launch);
        }

        private string ServiceName => "Backend " + _Daemon.Environment.NUR;

        /// <summary>
        /// Each task due runs for its profile.
        /// </summary>
        internal void RunDueTasks()
        {
            var traitment = new ProgressTraitment(_Daemon.Logs, "planificateur");
            CronTache[] tasks;
            using (var ctx = DisposableContexteReplicateur.Init(traitment, _Daemon, null))
            {
                var nos = ctx.ReadRows("SELECT no_crontab FROM crontab WHERE quarantaine = 0 AND (no_rep_replicateur = @p0 OR no_rep_replicateur IS NULL)", _Daemon.Config.NoReplicateur).Select(r => r["no_crontab"].ToString()).ToArray();
                tasks = CronTache.LoadFromNo(traitment, ctx.SqlConnection, nos);
            }
            foreach (var task in tasks.Where(t => t.NextExecution.Year > 2000 && t.NextExecution <= System.DateTime.Now))
                using (var ctx = DisposableContexteReplicateur.Init(traitment, _Daemon, task.NoProfil))
                    task.Run(ctx, ServiceName);
        }

        /// <summary>
        /// The task launched runs for the profile that asks for it.
        /// </summary>
        private string Launch(NetworkLayer.Comm.VNWPacket query)
        {
            var args = CronTacheLaunchArgs.LoadFromXMLWithError(query.Payload);
            var task = CronTache.CreateFromOperation(args.PluginName + "|" + args.EntryName);
            task.Libelle = args.Libelle;
            task.Flags = args.Flags;
            task.Config = args.ConfigurationString;
            task.SendReportTo = args.SendReportTo;
            using (var ctx = DisposableContexteReplicateur.Init(new ProgressTraitment(_Daemon.Logs, "LAUNCHCRON"), _Daemon, query.NoProfil))
                return task.Run(ctx, ServiceName);
        }
    }
}
