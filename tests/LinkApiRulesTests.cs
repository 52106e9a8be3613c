using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using RepGestionBase;
using sydaZo.Parametrages;
using sydaZo.PrestaShop.LinkApi;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The rules the PrestaShop jobs rest on: checkpoints, batch size, levels, texts, errors.
    /// </summary>
    public class LinkApiRulesTests : LinkApiTestBase
    {
        private string[] SentWarehouses(int batch)
        {
            return _Shop.Batches("warehouse")[batch].Elements("manufacturer").Select(e => (string)e.Element("ref")).ToArray();
        }

        [Fact]
        public void CheckpointResumesAfterTheSavedRowAndCatchesLaterChanges()
        {
            TestSite.Sql("UPDATE magasin SET t_lastmodif = '2026-01-01 10:00:00'");
            TestSite.Sql("UPDATE si_site SET checkpoint = @p0", "[{\"Elt\":\"warehouses\",\"LM\":\"2026-01-01 10:00:00\",\"No\":\"10\"}]");
            new LinkApiSenderEntrepots(Api()).EnqueueModifications(_Ctx);
            Assert.Equal(new[] { "2" }, SentWarehouses(0));

            TestSite.Sql("UPDATE magasin SET t_lastmodif = '2026-01-02 10:00:00' WHERE no_magasin = 10");
            new LinkApiSenderEntrepots(Api()).EnqueueModifications(_Ctx);
            Assert.Equal(new[] { "1" }, SentWarehouses(1));
        }

        [Fact]
        public void AFailedSendKeepsTheCheckpoint()
        {
            var api = Api();
            _Shop.Dispose();
            Assert.ThrowsAny<Exception>(() => new LinkApiSenderEntrepots(api).EnqueueModifications(_Ctx));

            var checkpoint = "";
            _Ctx.SQLReader("SELECT checkpoint FROM si_site WHERE no_si_site = 1", r => { checkpoint = r.DataReader.GetString(0); });
            Assert.Null(checkpoint);
        }

        [Fact]
        public void BatchesAreCutAtTheUploadLimitAndResumeWhereTheyStopped()
        {
            TestSite.Sql("INSERT INTO magasin (no_magasin, code_magasin, nom, no_pays) SELECT 1000 + i, 100 + i, md5(i::text) || md5((i * 7)::text), 1 FROM generate_series(1, 3000) AS i");
            using (var shop = new LinkModuleStandIn(20000))
            {
                var configuration = TestSite.Configuration(shop.Url);
                configuration.NosMagasinStock = Enumerable.Range(1001, 3000).Select(i => (long)i).Concat(new long[] { 10, 11 }).ToArray();
                new LinkApiSenderEntrepots(Api(configuration)).EnqueueModifications(_Ctx);

                var batches = shop.Batches("warehouse");
                Assert.True(batches.Count > 3);
                var refs = batches.SelectMany(b => b.Elements("manufacturer").Select(e => (string)e.Element("ref"))).ToList();
                Assert.Equal(3002, refs.Count);
                Assert.Equal(3002, refs.Distinct().Count());
            }
        }

        [Fact]
        public void NoStockStoreSendsNoWarehouse()
        {
            var configuration = TestSite.Configuration(_Shop.Url);
            configuration.NosMagasinStock = new long[0];
            new LinkApiSenderEntrepots(Api(configuration)).EnqueueModifications(_Ctx);
            Assert.Empty(_Shop.Batches("warehouse"));
        }

        [Theory]
        [InlineData("1,3,1,16384;1,3,2,16384", "True,False,True,False")]
        [InlineData("1,3,1,16384;2,4,1,16384", "True,True,False,False")]
        [InlineData("", "False,False,False,False")]
        public void LevelsUsesFollowsEachLevelsMode(string rows, string expected)
        {
            var configuration = TestSite.Configuration(_Shop.Url);
            configuration._SpecificConfig.ParametrageNiveaux = new[] { PrestaShopNiveauDetail.Toujours, PrestaShopNiveauDetail.Inutilise, PrestaShopNiveauDetail.Automatique, PrestaShopNiveauDetail.Toujours };
            var data = rows.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Split(',').Select(long.Parse).ToArray()).ToList();
            Assert.Equal(expected, string.Join(",", Api(configuration).LevelsUses(data)));
        }

        [Fact]
        public void TextsAreMadeSafeForTheShop()
        {
            var api = Api();
            Assert.Equal("Tee n°1: bleu  ciel", api.TTPGenericRef("  Tee #1= bleu\n\tciel\r "));
            Assert.Equal("Tee n°1:\nbleu ", api.TTPGenericLabel("Tee #1=\nbleu "));
            Assert.Equal("", api.TTPGenericRef(42));
            Assert.Equal("jean@example.com", api.TTPMail(" Jean@Example.COM "));
            Assert.Null(api.TTPMail("pas une adresse"));
            Assert.Equal("Jean Pierre Dupont", api.TTPName("Jean_Pierre;Dupont=42"));
            Assert.Equal("inconnu", api.TTPName("1234"));
            Assert.Equal("b", LinkApi.FirstNotNull(null, "", "b", "c"));
        }

        [Fact]
        public void ACallCutByTheNetworkIsTriedAgain()
        {
            using (var front = new FlakyFront(_Shop.Url, "PUT ", "=api_process HTTP"))
            {
                new LinkApiSenderEntrepots(Api(TestSite.Configuration(front.Url))).EnqueueModifications(_Ctx);
                Api(TestSite.Configuration(front.Url)).LinkApiProcess();
            }
            Assert.Single(_Shop.Batches("warehouse"));
            Assert.Equal(2, _Shop.State()["processed"]);
            Assert.Equal(2, _Log.ToString().Split('\n').Count(l => l.Contains("WARNING")));
        }

        [Fact]
        public void TheModulesErrorBodyWinsOverTheHttpStatus()
        {
            var ex = Assert.Throws<LinkApiException>(() => Api().LinkApiSend(_Ctx, "api_inconnue"));
            Assert.StartsWith("erreur lors du traitement sur le serveur: ", ex.Message);
            Assert.False(ex.Error.temporary);
        }

        [Fact]
        public void ProcessingErrorsOnTheShopAreLoggedNotThrown()
        {
            var api = Api();
            using (var body = new MemoryStream())
            {
                using (var gz = new GZipStream(body, CompressionMode.Compress, true))
                {
                    var xml = Encoding.UTF8.GetBytes("<import><inconnu /></import>");
                    gz.Write(xml, 0, xml.Length);
                }
                api.LinkApiSend(_Ctx, "api_process&execute=no&zip=1", body);
            }
            api.LinkApiProcess();
            Assert.Contains("Le traitement sur le serveur a entraîné 1 erreurs.", _Log.ToString());
        }
    }
}
