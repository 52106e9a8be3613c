using System;
using System.IO;
using System.Linq;
using logger;
using NetworkLayer.Utilitaires;
using PlugIns;
using RepGestionBase;
using TemplateObjet;

namespace Examples
{
    /// <summary>
    /// Examples.exe &lt;part&gt; ...: runs the example of one part with the service's settings
    /// (BACKEND_SETTINGS, else Backend/backend.xml; without them, the database of PGHOST, PGPORT,
    /// PGDATABASE, PGUSER and PGPASSWORD).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var progress = new ProgressTraitment(new UnifiedTraitment(new ULog(Console.Out)));
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                progress.Cancel();
            };
            // As any program of the back end, it starts the plugins first (channels of messages...).
            PluginManager.DefaultManager.LoadPlugins(typeof(ContexteMetier).Assembly, typeof(Program).Assembly);
            var settings = Environment.GetEnvironmentVariable("BACKEND_SETTINGS") ?? "Backend/backend.xml";
            var ctx = new ContexteMetier(File.Exists(settings) ? RepConfig.Load(settings) : new RepConfig(), progress);
            try
            {
                switch (args.FirstOrDefault())
                {
                    case "001":
                        return Example001.Run(ctx, args.Skip(1).ToArray());
                    case "002":
                        return Example002.Run(ctx, args.Skip(1).ToArray());
                    case "003":
                        return Example003.Run(ctx, args.Skip(1).ToArray());
                    case "004":
                        return Example004.Run(ctx, args.Skip(1).ToArray());
                    default:
                        Console.Error.WriteLine("usage: Examples.exe 001|002|003|004 ...");
                        return 2;
                }
            }
            catch (Exception ex)
            {
                var inner = ex is AggregateException ? ex.GetBaseException() : ex;
                Console.Error.WriteLine("erreur : " + inner.Message);
                return 1;
            }
        }
    }
}
