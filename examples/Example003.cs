using System;
using System.Linq;
using RepGestionBase;
using sydaZo.Parametrages;
using sydaZo.PrestaShop.LinkApi;

namespace Examples
{
    /// <summary>
    /// The PrestaShop link: sends a site's changes to the shop's link module, then has them
    /// processed; or resets checkpoints so the next run sends a part again.
    /// </summary>
    public static class Example003
    {
        private const string Usage = "usage: Examples.exe 003 <site> <url> <key> <ref-store> <ref-country> <stock-stores,...> [resync-catalog|resync-stocks|resync-customers]";

        public static int Run(ContexteMetier ctx, string[] args)
        {
            if (args.Length < 6)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            var configuration = new PrestaShopWebSiteConfiguration()
            {
                NoSite = long.Parse(args[0]),
                NoMagasinRef = long.Parse(args[3]),
                NoPaysMagRef = long.Parse(args[4]),
                NosMagasinStock = args[5].Split(',').Select(long.Parse).ToArray()
            };
            configuration._SpecificConfig.URL = args[1];
            configuration._SpecificConfig.APIKey = args[2];

            var api = new LinkApi(ctx, configuration);
            if (!api.ApiAvailable)
            {
                Console.Error.WriteLine("le module de liaison n'est pas disponible sur " + args[1]);
                return 1;
            }
            switch (args.Length > 6 ? args[6] : "")
            {
                case "":
                    break;
                case "resync-catalog":
                    api.SetResyncCatalog();
                    return 0;
                case "resync-stocks":
                    api.SetResyncStocksAndPrices();
                    return 0;
                case "resync-customers":
                    api.SetResyncCustomers();
                    return 0;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
            // In the order the shop needs them; the first failure stops the run, so no later
            // sender saves a checkpoint the failed one moved.
            new LinkApiSenderEntrepots(api).EnqueueModifications(ctx);
            new LinkApiSenderMarques(api).EnqueueModifications(ctx);
            new LinkApiSenderProducts(api).EnqueueModifications(ctx);
            new LinkApiSenderStocks(api).EnqueueModifications(ctx);
            new LinkApiSenderPromos(api).EnqueueModifications(ctx);
            api.LinkApiProcess();
            return 0;
        }
    }
}
