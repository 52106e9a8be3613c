using System;
using LoadResources;
using norroZo.Utilitaire;
using RepGestionBase;

namespace RepDaemon.TachesCron
{
    /// <summary>
    /// Tells whether a newer version of the program than this one is published, as the setting
    /// LatestVersion knows it.
    /// </summary>
    public class SearchUpdate : CronTache
    {
        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            var latest = ctx.Daemon.Config.LatestVersion;
            if (latest == "")
                OutArgs.Message = LoadPack.Translate("Aucune version publiée n'est connue");
            else if (new Version(latest) > LoadPack.ProductVersion)
                OutArgs.Message = LoadPack.StringFormat("La version {0} est disponible, la version installée est la {1}", latest, LoadPack.ProductVersion);
            else
                OutArgs.Message = LoadPack.StringFormat("Le programme est à jour (version {0})", LoadPack.ProductVersion);
        }
    }
}
