/*
 * Deletes every file and subfolder directly under the zone's tmp folder. It checks for
 * cancellation before each entry and reports proportional progress.
 */
using System.IO;
using LoadResources;
using norroZo.Utilitaire;
using RepGestionBase;

namespace RepDaemon.TachesCron
{
    /// <summary>
    /// Empties the service's temporary folder (tmp in its zone folder).
    /// </summary>
    public class PurgeTempFiles : CronTache
    {
        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            var folder = new DirectoryInfo(Path.Combine(ctx.Daemon.Config.ZonePath, "tmp"));
            // A missing folder gives an empty array, so the loop is skipped and the message
            // reports 0 elements; the folder is not created.
            var entries = folder.Exists ? folder.GetFileSystemInfos() : new FileSystemInfo[0];
            for (int i = 0; i < entries.Length; i++)
            {
                ctx.ProgressTraitment.CancelCheck();
                // Subfolders are deleted with Delete(true), which removes their contents too.
                if (entries[i] is DirectoryInfo)
                    ((DirectoryInfo)entries[i]).Delete(true);
                else
                    entries[i].Delete();
                // Integer percentage: with 3 entries this gives 33, 66, 100. The division only
                // runs when Length is above 0.
                ctx.ProgressTraitment.Stats.SetGeneralProgression((i + 1) * 100 / entries.Length);
            }
            // The count is the number of entries found before the loop.
            OutArgs.Message = LoadPack.StringFormat("{0} éléments supprimés de {1}", entries.Length, folder.FullName);
        }
    }
}
