/*
 * Tests the country object against a database holding two countries created in the constructor. It
 * covers loading by number, by either ISO code or by key, and refusal of a blank name. It checks
 * that only a province change queues revisions of the country's stores and companies. It also
 * covers the phone helpers, which match a number to a country by its spaced international prefix
 * and test mobiles with that country's regex. Create saves each country at once, so each test can
 * load the countries back.
 */
using System;
using System.IO;
using LoadResources;
using norroZo;
using RepGestionBase;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Countries: saving, loading by their codes, revisions of their stores and companies, the
    /// phone rules.
    /// </summary>
    public class MetierPaysTests
    {
        private readonly ContexteMetier _Ctx = TestSite.Context(new StringWriter());

        public MetierPaysTests()
        {
            TestSite.ResetDatabase(null);
            // The prefixes use the spaced " + 33" form, and the phone helpers below match against
            // that form.
            Create("France", 250, "FR", "FRA", " + 33", @"^(\+33|0)[67]\d{8}$");
            Create("Belgique", 56, "BE", "BEL", " + 32", @"^(\+32|0)4\d{8}$");
        }

        private MetierPays Create(string nom, int n, string a2, string a3, string prefix, string mobile)
        {
            var pays = new MetierPays();
            pays.SetPaysPays(nom);
            pays.SetPaysCodeISO3166n1(n);
            pays.SetPaysCodeISO3166a2(a2);
            pays.SetPaysCodeISO3166a3(a3);
            pays.SetPaysPrefixTelephoneInternational(prefix);
            pays.SetPaysRegexTel1(mobile);
            pays.Save(_Ctx);
            return pays;
        }

        [Fact]
        public void ACountryIsSavedAndFoundByItsNumberAndCodes()
        {
            // The lookup by alpha-3 code ignores case ("bel" finds BEL), and names come back
            // lowercase.
            var parA3 = MetierPays.GetPaysByISO3166a3(_Ctx, "bel");
            Assert.Equal("belgique", parA3.GetPaysPays());
            Assert.Equal(56, parA3.GetPaysCodeISO3166n1());
            Assert.Equal("BE", parA3.GetPaysCodeISO3166a2());
            Assert.Equal("BEL", parA3.GetPaysCodeISO3166a3());
            Assert.Equal("fr-FR", parA3.GetPaysCodeISO());
            Assert.Equal("belgique", MetierPays.GetPaysByISO3166n1(_Ctx, 56).GetPaysPays());
            Assert.Equal("france", MetierPays.GetPaysByISO3166a2(_Ctx, "Fr").GetPaysPays());
            // The stored alpha-2 code is compared in lowercase here, while the getter above
            // returns it in uppercase.
            var no = TestSite.Scalar("SELECT no_pays FROM pays WHERE iso_3166a2 = 'be'");
            Assert.Equal("belgique", MetierPays.LoadFromPays(_Ctx, no.ToString()).GetPaysPays());
            // A non-numeric key does not throw; it yields a new object in creation state, the same
            // result as an unknown code.
            Assert.True(MetierPays.LoadFromPays(_Ctx, "abc").IsCreation());
            Assert.True(MetierPays.GetPaysByISO3166a2(_Ctx, "zz").IsCreation());
        }

        [Fact]
        public void ACountryWithoutANameIsRefused()
        {
            // A name of only blanks counts as missing, and the country count stays at the two
            // created by the constructor.
            var ex = Assert.Throws<LException>(() => Create(" ", 0, "XX", "XXX", "", ""));
            Assert.Equal("Nom du pays non défini", ex.Message);
            Assert.Equal(2, TestSite.Scalar("SELECT COUNT(*) FROM pays"));
        }

        [Fact]
        public void RenamingACountrySendsOneRevisionJobForItsStoresAndOneForItsCompanies()
        {
            // The sample data provides the stores and companies that the revision counts below
            // depend on.
            TestSite.Sql(File.ReadAllText(Path.Combine(TestSite.Root, "examples", "metier_sample.sql")));
            TestSite.Sql("INSERT INTO magasin (code_magasin, nom, no_pays) SELECT 51, 'Boutique Arras', no_pays FROM pays WHERE iso_3166a2 = 'fr'");

            var france = MetierPays.GetPaysByISO3166a2(_Ctx, "FR");
            // A new second regex, the same name with a leading blank and in uppercase, and the
            // same number produce no revision.
            france.SetPaysRegexTel2(@"^0[1-5]\d{8}$");
            france.SetPaysPays(" FRANCE");
            france.SetPaysCodeISO3166n1(250);
            france.Save(_Ctx);
            Assert.Equal(0, TestSite.Scalar("SELECT COUNT(*) FROM rep_revision"));

            // Only the province change queues revisions.
            france.SetPaysProvince("Métropole");
            france.Save(_Ctx);
            Assert.Equal("Métropole", MetierPays.GetPaysByISO3166a2(_Ctx, "FR").GetPaysProvince());
            // Two distinct jobs are queued: one holding the two store rows and one holding the
            // single company row.
            Assert.Equal(2, TestSite.Scalar("SELECT COUNT(DISTINCT no_job) FROM rep_revision"));
            Assert.Equal(2, TestSite.Scalar("SELECT COUNT(*) FROM rep_revision WHERE champ = 'no_magasin'"));
            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(DISTINCT no_job) FROM rep_revision WHERE champ = 'no_magasin'"));
            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(*) FROM rep_revision WHERE champ = 'no_societe'"));
        }

        [Fact]
        public void PhoneNumbersAreTiedToTheirCountryAndMobilesFound()
        {
            Create("Luxembourg", 442, "LU", "LUX", " + 352", @"^\+3526\d{8}$");
            // This country's " + 35" prefix is also the start of " + 352". The Luxembourg number
            // below must still resolve to Luxembourg.
            Create("Faux", 999, "FX", "FXX", " + 35", "");
            var france = MetierPays.GetPaysByISO3166a2(_Ctx, "FR");

            // Only the spaced " + " form counts as international; "+33" directly followed by
            // digits does not.
            Assert.True(MetierPays.TelephoneAuFormatInternational(" + 33 6 12 34 56 78"));
            Assert.False(MetierPays.TelephoneAuFormatInternational("+33 6 12 34 56 78"));
            Assert.Equal("belgique", MetierPays.ObtenirPaysCorrespondantAuNumeroTelephone(_Ctx, " + 32 4 70 12 34 56").GetPaysPays());
            Assert.Equal("luxembourg", MetierPays.ObtenirPaysCorrespondantAuNumeroTelephone(_Ctx, " + 352 621 123 456").GetPaysPays());
            // A national number has no prefix, so no country is found and the result is null.
            Assert.Null(MetierPays.ObtenirPaysCorrespondantAuNumeroTelephone(_Ctx, "01 23 45 67 89"));

            // The prefix is put in front of the national number, keeping its leading 0: " + 33"
            // followed by "01 23 45 67 89" gives " + 3301 23 45 67 89".
            Assert.Equal(" + 3301 23 45 67 89", france.Internationalize("01 23 45 67 89"));
            // A number already in international form is returned unchanged.
            Assert.Equal(" + 32 4 70 12 34 56", france.Internationalize(" + 32 4 70 12 34 56"));
            var sansPrefixe = Create("Nulle part", 1, "NP", "NPX", "", "");
            Assert.Equal("0102", sansPrefixe.Internationalize("0102"));
            // With an empty prefix the number comes back as given, unless the second argument is
            // true; then an ArgumentException is thrown.
            Assert.Throws<ArgumentException>(() => sansPrefixe.Internationalize("0102", true));

            // A national number is tested against this country's mobile regex.
            Assert.True(france.EstUnPortable(_Ctx, "06 12 34 56 78"));
            Assert.False(france.EstUnPortable(_Ctx, "01 23 45 67 89"));
            // An international number is tested against the regex of the country its prefix
            // belongs to, here Belgium's mobile pattern.
            Assert.True(france.EstUnPortable(_Ctx, " + 32 4 70 12 34 56"));
            Assert.False(france.EstUnPortable(_Ctx, " + 32 2 12 34 56"));
            // Empty candidates are skipped and the first mobile is preferred, even when it belongs
            // to another country.
            Assert.Equal(" + 32 4 70 12 34 56", france.ObtenirNumeroPortableDePreferenceParmi(_Ctx, "", "01 23 45 67 89", " + 32 4 70 12 34 56"));
            // When no candidate is a mobile, the first non-empty candidate comes back; the null is
            // skipped.
            Assert.Equal("01 23 45 67 89", france.ObtenirNumeroPortableDePreferenceParmi(_Ctx, null, "01 23 45 67 89", "02 00 00 00 00"));
        }
    }
}
