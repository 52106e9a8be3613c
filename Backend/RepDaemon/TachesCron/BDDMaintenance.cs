/*
 * Runs as a scheduled task in two steps, VACUUM then ANALYZE, reporting each step and its progress
 * through the context's stats and leaving a summary in OutArgs.
 */
using LoadResources;
using norroZo.Utilitaire;
using RepGestionBase;

namespace RepDaemon.TachesCron
{
    /// <summary>
    /// Cleans the database up and renews its statistics (VACUUM, then ANALYZE).
    /// </summary>
    public class BDDMaintenance : CronTache
    {
        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            var stats = ctx.ProgressTraitment.Stats;
            stats.AddStep(LoadPack.Translate("nettoyage"));
            ctx.ExecuteNonQuery("VACUUM");
            // Progress is split evenly: 50 once VACUUM returns, 100 after ANALYZE.
            stats.SetGeneralProgression(50);
            stats.AddStep(LoadPack.Translate("statistiques"));
            // ANALYZE comes after VACUUM, so the statistics describe the tables once they are
            // cleaned.
            ctx.ExecuteNonQuery("ANALYZE");
            stats.SetGeneralProgression(100);
            OutArgs.Message = LoadPack.Translate("Base nettoyée et statistiques à jour");
        }
    }
}
