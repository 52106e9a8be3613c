using TemplateObjet.ParamsControl;

namespace PlugIns
{
    /// <summary>
    /// A part of the program the plugin manager finds and starts: it has a name, offers entries
    /// and settings, and initializes once at start.
    /// </summary>
    public abstract class Plugin
    {
        public string Name => GetName();

        protected abstract string GetName();

        protected abstract PluginEntry[] GetEntries();

        protected virtual void OnInitialization()
        {
        }

        /// <summary>
        /// Adds the plugin's settings to the set.
        /// </summary>
        public virtual void SetParamsList(ParamsSet Params)
        {
        }

        internal PluginEntry[] Entries => GetEntries();

        internal void Initialize()
        {
            OnInitialization();
        }
    }
}
