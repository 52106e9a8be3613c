using System;
using System.Linq;
using logger;
using NetworkLayer.Utilitaires;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;

namespace Examples
{
    /// <summary>
    /// Examples.exe &lt;part&gt; ...: runs the example of one part on the database of the
    /// environment (PGHOST, PGPORT, PGDATABASE, PGUSER, PGPASSWORD).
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
            var ctx = new ContexteMetier(SQLPool.FromEnvironment(), progress);
            try
            {
                switch (args.FirstOrDefault())
                {
                    case "001":
                        return Example001.Run(ctx, args.Skip(1).ToArray());
                    case "003":
                        return Example003.Run(ctx, args.Skip(1).ToArray());
                    default:
                        Console.Error.WriteLine("usage: Examples.exe 001|003 ...");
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
