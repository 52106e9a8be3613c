using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LoadResources;
using RepGestionBase;
using sydaZo.PrestaShop.LinkApi;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The jobs of the PrestaShop link, run on the sample data against the link module's
    /// stand-in.
    /// </summary>
    public class LinkApiTests : LinkApiTestBase
    {
        private void SendAll()
        {
            var api = Api();
            new LinkApiSenderEntrepots(api).EnqueueModifications(_Ctx);
            new LinkApiSenderMarques(api).EnqueueModifications(_Ctx);
            new LinkApiSenderProducts(api).EnqueueModifications(_Ctx);
            new LinkApiSenderStocks(api).EnqueueModifications(_Ctx);
            new LinkApiSenderPromos(api).EnqueueModifications(_Ctx);
            api.LinkApiProcess();
        }

        private static string[] Refs(XElement batch, string element, string attribute)
        {
            return batch.Elements(element).Select(e => (string)e.Attribute(attribute)).ToArray();
        }

        [Fact]
        public void LinkCheckReadsTheModuleVersionAndItsUploadLimit()
        {
            using (var shop = new LinkModuleStandIn(123456))
            {
                var api = new LinkApi(_Ctx, TestSite.Configuration(shop.Url));
                Assert.True(api.ApiAvailable);
                Assert.Equal(123456, api.LinkApiMaxUploadSize);
                Assert.Contains("PolarisLinkAPI version 1.0.0", _Log.ToString());
            }
        }

        [Fact]
        public void LinkCheckWithAWrongKeyStopsWithAClearError()
        {
            var ex = Assert.Throws<LException>(() => new LinkApi(_Ctx, TestSite.Configuration(_Shop.Url, "wrong")));
            Assert.Equal("le serveur a renvoyé un code d'erreur Unauthorized inattendu", ex.Message);
        }

        [Fact]
        public void WithoutTheModuleTheLinkIsUnavailableAndCallsFailOnTheHttpStatus()
        {
            using (var site = new LinkModuleStandIn(arguments: "-u -m http.server 0 --bind 127.0.0.1 --directory " + Path.GetTempPath()))
            {
                var api = new LinkApi(_Ctx, TestSite.Configuration(site.Url));
                Assert.False(api.ApiAvailable);
                Assert.Throws<System.Net.Http.HttpRequestException>(() => api.LinkApiSend(_Ctx, "api_process"));
            }
        }

        [Fact]
        public void WarehousesAreTheStockStores()
        {
            new LinkApiSenderEntrepots(Api()).EnqueueModifications(_Ctx);

            var batch = Assert.Single(_Shop.Batches("warehouse"));
            Assert.Equal(new[] { "1", "2" }, batch.Elements("manufacturer").Select(e => (string)e.Element("ref")));
            var depot = batch.Elements("manufacturer").Last();
            Assert.Equal("Dépôt", (string)depot.Element("name"));
            Assert.Equal("Lyon", (string)depot.Element("city"));
            Assert.Equal("France", (string)depot.Element("country"));
        }

        [Fact]
        public void BrandsAreThoseOfPublishedModels()
        {
            new LinkApiSenderMarques(Api()).EnqueueModifications(_Ctx);

            var batch = Assert.Single(_Shop.Batches("brand"));
            Assert.Equal(new[] { "Acme", "Brandy" }, Refs(batch, "manufacturer", "ref"));
            Assert.Equal("Marque Acme", (string)batch.Element("manufacturer").Element("description"));
        }

        [Fact]
        public void ProductsAreSentWithTheirCombinationsAndPhotos()
        {
            new LinkApiSenderProducts(Api()).EnqueueModifications(_Ctx);

            var batch = Assert.Single(_Shop.Batches("product"));
            Assert.Equal(3, batch.Elements("product").Count(p => (string)p.Attribute("published") == "yes"));
            var tshirt = batch.Elements("product").Single(p => (string)p.Element("reference") == "TSH");
            Assert.Equal("T-shirt col rond", (string)tshirt.Element("name"));
            Assert.Equal("20.00", (string)tshirt.Element("pvht"));
            var combinations = tshirt.Element("combinations").Elements("combination").ToList();
            Assert.Equal(new[] { "TSH-R-S", "TSH-B-S", "TSH-R-M", "TSH-R-L" }, combinations.Select(c => (string)c.Attribute("ref")));
            Assert.Equal(new[] { "Rouge", "Bleu", "Rouge", "Rouge" }, combinations.Select(c => (string)c.Element("niveau1")));
            Assert.Equal("3600000000011", (string)combinations[0].Element("ean13"));
            Assert.Equal("22.00", (string)combinations[3].Element("pvht"));
            Assert.Equal("100", (string)combinations[0].Element("photos"));
            Assert.Equal("image T-shirt rouge", File.ReadAllText(Path.Combine(_Shop.Store, "photos", "100.bin")));
        }

        [Fact]
        public void StocksArePerWarehouseLessWhatIsReserved()
        {
            new LinkApiSenderStocks(Api()).EnqueueModifications(_Ctx);

            var batch = Assert.Single(_Shop.Batches("stock"));
            Assert.Equal(6, batch.Elements("stock").Count());
            var stock = batch.Elements("stock").Single(s => (string)s.Attribute("ref") == "TSH-R-S");
            Assert.Equal("3600000000011", (string)stock.Attribute("ean"));
            Assert.Equal("24.00", (string)stock.Attribute("s_price"));
            Assert.Null(stock.Attribute("w_price"));
            Assert.Equal(new[] { "1=4", "2=7" }, stock.Elements("wh").Select(w => (string)w.Attribute("id") + "=" + w.Value).OrderBy(s => s));
        }

        [Fact]
        public void PromotionsAreSentStepByStep()
        {
            new LinkApiSenderPromos(Api()).EnqueueModifications(_Ctx);

            var promos = Assert.Single(Assert.Single(_Shop.Batches("promos")).Elements("promos"));
            Assert.Equal("TSH-R-S", (string)promos.Attribute("for"));
            var today = DateTime.Today;
            Assert.Equal(new[]
            {
                today.AddDays(-2).ToString("yyyy-MM-dd") + " 00:00:00|" + today.AddDays(2).ToString("yyyy-MM-dd") + " 23:59:59|0|20.0000",
                today.AddDays(3).ToString("yyyy-MM-dd") + " 00:00:00|" + today.AddDays(10).ToString("yyyy-MM-dd") + " 23:59:59|0|30.0000"
            }, promos.Elements("promo").Select(p => string.Join("|", (string)p.Attribute("from"), (string)p.Attribute("to"), (string)p.Attribute("solde"), p.Value)));
        }

        [Fact]
        public void ProcessingAppliesWhatWasSentAndTheNextRunSendsNothingNew()
        {
            SendAll();

            var state = _Shop.State();
            Assert.Equal(14, state["processed"]);
            Assert.Equal(0, state["errors"]);
            Assert.Contains("TSH-R-S,TSH-R-M,TSH-R-L,TSH-B-S", ((System.Collections.Generic.Dictionary<string, object>)state["products"]).Keys);
            Assert.Equal(5, ((object[])state["batches"]).Length);

            SendAll();
            Assert.Equal(5, ((object[])_Shop.State()["batches"]).Length);
        }

        [Theory]
        [InlineData("catalog", new[] { "brand", "product" })]
        [InlineData("stocks", new[] { "warehouse", "stock", "promos" })]
        [InlineData("customers", new string[0])]
        public void ResyncSendsItsPartsAgain(string part, string[] sentAgain)
        {
            SendAll();
            var api = Api();
            if (part == "catalog")
                api.SetResyncCatalog();
            else if (part == "stocks")
                api.SetResyncStocksAndPrices();
            else
                api.SetResyncCustomers();
            SendAll();

            foreach (var kind in new[] { "warehouse", "brand", "product", "stock", "promos" })
                Assert.Equal(sentAgain.Contains(kind) ? 2 : 1, _Shop.Batches(kind).Count);
        }
    }
}
