using PlugIns;

namespace Examples
{
    /// <summary>
    /// The examples' plugin: it offers the example's SOAP import as a scheduled task, as a
    /// caller's plugin offers its tasks.
    /// </summary>
    public class Plugin : PlugIns.Plugin
    {
        protected override string GetName()
        {
            return "Examples";
        }

        protected override PluginEntry[] GetEntries()
        {
            return new PluginEntry[]
            {
                new PluginCronTache(typeof(Example001Taches.ImportCommandes), "Import des commandes reçues par mail", "Examples")
            };
        }
    }
}
