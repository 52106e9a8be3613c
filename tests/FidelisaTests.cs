using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using norroZo.Utilitaire;
using RepGestionBase;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The loyalty client against the service's stand-in of .ci/start-servers (https on
    /// 127.0.0.1:8443, provider backend / cle-fournisseur), on the example's sample members.
    /// </summary>
    public class FidelisaTests
    {
        private readonly ContexteMetier _Ctx;
        private readonly string _Shop = "boutique-" + Guid.NewGuid().ToString("N") + "@example.test";

        public FidelisaTests()
        {
            TestSite.ResetDatabase("fidelite_sample.sql");
            _Ctx = TestSite.Context(new StringWriter());
            var settings = _Ctx.UserParams.LocalComportement;
            settings.FidelisaHost = "127.0.0.1:8443";
            settings.FidelisaProvider = "backend";
            settings.FidelisaProviderKey = "cle-fournisseur";
            settings.FidelisaMail = _Shop;
        }

        private static Dictionary<string, object> State()
        {
            using (var response = WebRequest.Create("https://127.0.0.1:8443/state").GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd());
        }

        private static Dictionary<string, object> Item(string collection, string key)
        {
            var items = (Dictionary<string, object>)State()[collection];
            return items.ContainsKey(key) ? (Dictionary<string, object>)(items[key] is object[] list ? list[0] : items[key]) : null;
        }

        [Fact]
        public void MembersArePostedWithTheirKeyAndBarcode()
        {
            var api = new FidelisaApi(_Ctx, false);
            api.PostClient(_Ctx, 1);
            api.PostClient(_Ctx, 2);

            var cle = (string)TestSite.Scalar("SELECT COUNT(*) FROM cachemembre").ToString();
            Assert.Equal("1", cle);
            var uuid = api.GetListCacheMailing(_Ctx, 1).Single();
            var customer = Item("customers", uuid);
            Assert.Equal(new object[] { "Dupont", "Jean", "FR", "1", "Boy", 5 }, new[] { customer["last_name"], customer["first_name"], customer["country"], customer["country_id"], customer["gender"], customer["birth_day"] });
            Assert.Equal("2990000000017", Item("cards", uuid)["card_number"]);

            api.PostClient(_Ctx, 1, "tag");
            Assert.Equal("tag", Item("customers", uuid)["third_id"]);
            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(*) FROM cachemembre"));
        }

        [Fact]
        public void PointsAreAlignedReadBackAndEarnGains()
        {
            var api = new FidelisaApi(_Ctx, false);
            api.PostClient(_Ctx, 1);
            Assert.True(api.PostPoint(_Ctx, 1, 100));
            Assert.True(api.PostPoint(_Ctx, 1));

            FidelisaApi.card card = null;
            FidelisaApi.customer customer = null;
            Assert.Equal(120, api.GetPoint(_Ctx, 1, ref card, ref customer));
            Assert.Equal("Carte Fidélité", card.title);
            Assert.Equal("Dupont", customer.last_name);
            var corrections = ((object[])State()["corrections"]).Cast<Dictionary<string, object>>().Where(c => (string)c["customer_id"] == customer.uuid).Select(c => c["points"]);
            Assert.Equal(new object[] { 100, 20 }, corrections);
            Assert.Equal("Bon de réduction", api.GetGains(_Ctx, 1).Gain.Single().title);
            Assert.Empty(api.GetGains(_Ctx, 2).Gain);

            api.SetDateExpiredCards(customer.uuid, new DateTime(2027, 3, 5));
            Assert.Equal(new object[] { "2027-3-5", 0 }, new[] { Item("cards", customer.uuid)["expired_at"], Item("cards", customer.uuid)["points"] });
        }

        [Fact]
        public void AMailingIsNotifiedToItsMembers()
        {
            var api = new FidelisaApi(_Ctx, false);
            api.PostClient(_Ctx, 1);
            var cles = api.GetListCacheMailing(_Ctx, 1);
            var alert = "Soldes \"-30 %\" C:\\ " + _Shop;
            api.SetNotifications(cles, alert);
            api.SetNotifications(cles.Single(), alert);
            var notifications = ((object[])State()["notifications"]).Cast<Dictionary<string, object>>().Where(n => (string)n["alert"] == alert).ToArray();
            Assert.Equal(cles.ToArray(), ((object[])notifications[0]["customers"]).Cast<string>().ToArray());
            Assert.Equal(cles.Single(), notifications[1]["customer"]);
        }

        [Fact]
        public void AWrongKeyIsReportedOrLeavesTheClientIdle()
        {
            _Ctx.UserParams.LocalComportement.FidelisaProviderKey = "mauvaise";
            var ex = Assert.Throws<Exception>(() => new FidelisaApi(_Ctx, false));
            Assert.Equal("Erreur de connexion", ex.Message);
            var idle = new FidelisaApi(_Ctx, true);
            Assert.False(idle.PostPoint(_Ctx, 1));
            Assert.Empty(idle.GetGains(_Ctx, 1).Gain);
        }

        [Fact]
        public void HeadersAreSignedWithTheProviderAndShopKeys()
        {
            var api = new FidelisaApi(_Ctx, false);
            var request = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:8443/");
            api.MakeHeadersRequest(request, true);
            var jeton = request.Headers["FIDELISA_JETON"];
            Assert.Equal(Sign("backend" + jeton, "cle-fournisseur"), request.Headers["FIDELISA_PROVIDER_KEY"]);
            var shop = ((object[])State()["shops"]).Cast<Dictionary<string, object>>().Single(s => (string)s["user_email"] == _Shop);
            Assert.Equal(shop["uuid"], request.Headers["FIDELISA_APIUSER"]);
            Assert.Equal(Sign(shop["uuid"] + jeton, (string)shop["key"]), request.Headers["FIDELISA_APIUSER_KEY"]);
            Assert.Equal("OTBkNGZkMDU2YjMwYWJjM2Y0MTc1MTgwMzBmZTQ0MzI5MzA5MWM0MA==", Sign("p42", "k"));
        }

        private static string Sign(string text, string key)
        {
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(key)))
            {
                var hash = hmac.ComputeHash(Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.ASCII.GetBytes(text))));
                return Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Concat(hash.Select(b => b.ToString("x2")))));
            }
        }

        [Fact]
        public void CountriesAreMappedFromTheirIsoCode()
        {
            var api = new FidelisaApi(_Ctx, true);
            api.InfoPays(_Ctx);
            Assert.Equal(new[] { "FR", "BE", "FR" }, new[] { api.GetCountry(1949696), api.GetCountry(1949697), api.GetCountry(5) });
            Assert.Equal(new[] { "1", "4", "1" }, new[] { api.GetCountry_Id(1949696), api.GetCountry_Id(1949697), api.GetCountry_Id(5) });
            Assert.Equal(new[] { 1949697L, 1949697L, 1949696L, 1949696L }, new[] { api.GetPays("be"), api.GetPays("4"), api.GetPays("XX"), api.GetPays(null) });
            Assert.True(FidelisaApi.IsFidelisa(_Ctx.UserParams));
        }
    }
}
