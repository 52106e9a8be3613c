using System;
using LoadResources;
using norroZo.Utilitaire;
using RepGestionBase;

namespace RepDaemon.TachesCron
{
    /// <summary>
    /// Puts the works of the queue that failed back in it, to run again now.
    /// </summary>
    public class RepostOperations : CronTache
    {
        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            var count = ctx.ExecuteNonQuery("UPDATE rep_queued_work SET failed = FALSE, due = @p0 WHERE failed", DateTime.UtcNow);
            OutArgs.Message = LoadPack.StringFormat("{0} opérations remises en exploitation", count);
        }
    }
}
