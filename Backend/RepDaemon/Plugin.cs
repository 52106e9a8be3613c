/*
 * Registers the service's own plugin under the name RepDaemon and declares its four scheduled
 * tasks: purging temporary files, checking for updates, reposting failed queue works and
 * maintaining the database.
 */
using PlugIns;
using RepDaemon.TachesCron;

namespace RepDaemon
{
    /// <summary>
    /// The service's own plugin: its scheduled tasks, which every new replicator gets.
    /// </summary>
    public class Plugin : PlugIns.Plugin
    {
        protected override string GetName()
        {
            return "RepDaemon";
        }

        protected override PluginEntry[] GetEntries()
        {
            // Each entry pairs a task type with its French title and the module name, which
            // matches the value GetName returns.
            return new PluginEntry[]
            {
                new PluginCronTache(typeof(PurgeTempFiles), "Purge du répertoire temporaire", "RepDaemon"),
                new PluginCronTache(typeof(SearchUpdate), "Recherche de mises à jour", "RepDaemon"),
                new PluginCronTache(typeof(RepostOperations), "Remise en exploitation des opérations râtées", "RepDaemon"),
                new PluginCronTache(typeof(BDDMaintenance), "Maintenance hebdomadaire de la base", "RepDaemon")
            };
        }
    }
}
