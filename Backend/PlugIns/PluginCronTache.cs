using System;
using IOLicence;
using RepGestionBase;

namespace PlugIns
{
    /// <summary>
    /// A scheduled task a plugin offers: its type, its name, and the module of the licence it
    /// needs.
    /// </summary>
    public class PluginCronTache : PluginEntry
    {
        public PluginCronTache(Type callEntry, string name, string module)
        {
            CallEntry = callEntry;
            Name = name;
            Module = module;
        }

        public Type CallEntry { get; }

        public string Name { get; }

        public string Module { get; }

        /// <summary>
        /// Whether the licence covers the task's module and the rights allow the task.
        /// </summary>
        public bool Control(Licence licence, RepRights rights)
        {
            return licence.Allows(Module) && rights.Allows(CallEntry.FullName);
        }
    }
}
