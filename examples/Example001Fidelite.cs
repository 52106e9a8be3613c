/*
 * Handles the id-mapping command and the loyalty commands, and returns -1 for any other so that
 * Example001 can print its usage. Each loyalty command builds a new FidelisaApi on the context.
 * Some commands then read the local cache tables through Example001.Scalar to show what the call
 * left there.
 */
using System;
using System.Linq;
using norroZo.Utilitaire;
using RepGestionBase;

namespace Examples
{
    /// <summary>
    /// Id mappings (MegaMappage) and the loyalty service (FidelisaApi) of 001.
    /// </summary>
    public static class Example001Fidelite
    {
        /// <summary>
        /// Starts with a line break so it follows the previous usage text on its own line.
        /// </summary>
        internal const string Usage = @"
  mappage <Buffered|Cached|Direct> <nom> <catégorie> [<no interne>=<no externe>|-<no externe>|?<no>]...
  fidelite-membre <no_membre>
  fidelite-points <no_carte> [points]
  fidelite-solde <no_carte>
  fidelite-gains <no_membre>
  fidelite-mailing <no_mailing> <message>";

        /// <summary>
        /// Runs the command when it is one of these; -1 otherwise.
        /// </summary>
        public static int Run(ContexteMetier ctx, string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "mappage" when args.Length >= 4:
                    // Enum.Parse matches the mode name as written and throws for any other; the
                    // mapping is named by args[2] and disposed when the command ends.
                    using (var mappage = new MegaMappage(ctx, args[2], (MegaMappageMode)Enum.Parse(typeof(MegaMappageMode), args[1])))
                    {
                        var category = mappage.GetCategory(ctx, args[3]);
                        // Actions run in order: "-ABC" deletes external ABC, "?42" looks up
                        // internal 42, "?ABC" looks up external ABC, and "42=ABC" pairs internal
                        // 42 with external ABC. A "?" followed by digits always goes the internal
                        // way.
                        foreach (var action in args.Skip(4))
                        {
                            if (action.StartsWith("-"))
                                category.Delete(ctx, 0, action.Substring(1));
                            else if (action.StartsWith("?") && long.TryParse(action.Substring(1), out long no))
                                Console.WriteLine("{0} -> {1}", no, category.Interne2Externe(ctx, no) ?? "(aucun)");
                            else if (action.StartsWith("?"))
                                Console.WriteLine("{0} -> {1}", action.Substring(1), category.Externe2Interne(ctx, action.Substring(1)));
                            else
                                category.Set(ctx, long.Parse(action.Split('=')[0]), action.Substring(action.IndexOf('=') + 1));
                        }
                        // Counted after all the actions, so it shows what they left in the cache.
                        Console.WriteLine("{0} paires en cache", category.MapCacheCount);
                    }
                    return 0;
                case "fidelite-membre" when args.Length == 2:
                    Api(ctx).PostClient(ctx, long.Parse(args[1]));
                    // MAX over no row gives DBNull, which "as string" turns into null and so
                    // prints "aucune".
                    Console.WriteLine("clé du membre au service : {0}", Example001.Scalar(ctx, "SELECT MAX(cle) FROM cachemembre WHERE no_membre = @p", long.Parse(args[1])) as string ?? "aucune");
                    return 0;
                case "fidelite-points" when args.Length >= 2:
                    // Without a points argument, null is passed; the boolean result chooses
                    // between the two messages.
                    Console.WriteLine(Api(ctx).PostPoint(ctx, long.Parse(args[1]), args.Length > 2 ? int.Parse(args[2]) : (int?)null) ? "points envoyés" : "aucune carte du programme");
                    return 0;
                case "fidelite-solde" when args.Length == 2:
                    // Both start as null and are filled through ref; a value left null prints as
                    // blank through "?.".
                    FidelisaApi.card carte = null;
                    FidelisaApi.customer client = null;
                    var points = Api(ctx).GetPoint(ctx, long.Parse(args[1]), ref carte, ref client);
                    Console.WriteLine("{0} points sur la carte «{1}» de {2} {3}", points, carte?.title, client?.first_name, client?.last_name);
                    return 0;
                case "fidelite-gains" when args.Length == 2:
                    foreach (var gain in Api(ctx).GetGains(ctx, long.Parse(args[1])).Gain)
                        Console.WriteLine("gain «{0}» ({1} points, remise {2})", gain.title, gain.points, gain.discount);
                    return 0;
                case "fidelite-mailing" when args.Length == 3:
                    var api = Api(ctx);
                    // The mailing's keys are read first; the notification goes to those keys, and
                    // their count is printed.
                    var cles = api.GetListCacheMailing(ctx, long.Parse(args[1]));
                    api.SetNotifications(cles, args[2]);
                    Console.WriteLine("notification envoyée à {0} clients", cles.Count);
                    return 0;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// A new instance for each call.
        /// </summary>
        private static FidelisaApi Api(ContexteMetier ctx)
        {
            return new FidelisaApi(ctx, false);
        }
    }
}
