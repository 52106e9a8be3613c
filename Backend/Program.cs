using System;
using System.IO;
using logger;
using PlugIns;
using RepGestionBase;

namespace Backend
{
    /// <summary>
    /// Backend.exe [settings]: the back-end service. It reads its settings (backend.xml beside the
    /// program by default), starts the program's plugins, then runs the works of its queue and
    /// its scheduled tasks when they are due, and answers queries on its port, until Ctrl+C. It
    /// logs to the console and to backend.log in its zone folder.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var config = RepConfig.Load(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend.xml"));
            Directory.CreateDirectory(config.ZonePath);
            using (var file = new StreamWriter(Path.Combine(config.ZonePath, "backend.log"), true))
            {
                var daemon = new ReplicationDaemon(config, new ULog(Console.Out, file));
                PluginManager.DefaultManager.LoadPlugins(typeof(Program).Assembly);
                new CronScheduler(daemon);
                if (config.QueryPort > 0)
                    daemon.Listen();
                foreach (var plugin in PluginManager.DefaultManager.Plugins)
                    daemon.Logs.Info("module {0} démarré", plugin.Name);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    daemon.Stop();
                };
                daemon.Logs.Info("service démarré, zone {0}", config.ZonePath);
                daemon.Run(TimeSpan.FromSeconds(1));
                daemon.Logs.Info("service arrêté");
            }
            return 0;
        }
    }
}
