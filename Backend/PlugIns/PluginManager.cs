using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TemplateObjet.ParamsControl;

namespace PlugIns
{
    /// <summary>
    /// Finds the plugins of the program, initializes them and gathers their settings.
    /// </summary>
    public class PluginManager
    {
        public static PluginManager DefaultManager { get; } = new PluginManager();

        private readonly List<Plugin> _Plugins = new List<Plugin>();

        public IEnumerable<Plugin> Plugins => _Plugins;

        /// <summary>
        /// The settings the plugins offer.
        /// </summary>
        public ParamsSet Params { get; } = new ParamsSet();

        /// <summary>
        /// The scheduled task of the entry "plugin name|task type name", or null.
        /// </summary>
        public PluginCronTache SearchCronTaskByEntryName(string entry)
        {
            var parts = entry.Split('|');
            if (parts.Length != 2)
                return null;
            return _Plugins.Where(p => p.Name == parts[0]).SelectMany(p => p.Entries).OfType<PluginCronTache>().FirstOrDefault(e => e.CallEntry.FullName == parts[1]);
        }

        /// <summary>
        /// Starts each concrete Plugin of the assemblies not started yet.
        /// </summary>
        public void LoadPlugins(params Assembly[] assemblies)
        {
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(Plugin)) && !t.IsAbstract))
            {
                if (_Plugins.Any(p => p.GetType() == type))
                    continue;
                var plugin = (Plugin)Activator.CreateInstance(type);
                plugin.Initialize();
                plugin.SetParamsList(Params);
                _Plugins.Add(plugin);
            }
        }
    }
}
