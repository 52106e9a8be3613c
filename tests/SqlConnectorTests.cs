/*
 * Checks the SQL connector against the known sales of the report sample: paging in sort order, the
 * totals line, per-size detail columns, the cached row count, how parameters and replacements
 * restrict rows, and per-field SQL and XML filters. Each test builds its connector through the
 * base class, fetches with FetchDatas or FetchTotal on the shared context and compares the result
 * with sums worked out from the sales listed above. A count of -1 asks FetchDatas for every row,
 * which the full-list assertions rely on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IOLicence;
using ManagedReports.DataConnectors;
using ManagedReports.Elements;
using RepGestionBase;
using RepMetier;
using VReport.Constantes;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The report SQL connector on the sales of the samples: shop 10 (Boutique Web, code 1) sold
    /// 24.00 (S), 24.00 (S), 24.00 (M), 26.40 (L); shop 11 (Dépôt, code 2) 20.00 (S), 2 × M for
    /// 48.00, 30.00 (L).
    /// </summary>
    public class SqlConnectorTests : SqlConnectorTestBase
    {
        [Fact]
        public void PagesOfRowsInTheSortOrder()
        {
            // Sorted by shop name ascending, Boutique Web comes first, so page (0,1) holds shop 10
            // and page (1,5) holds only shop 11, because there are just two rows.
            var connector = Report();
            var first = connector.FetchDatas(Ctx, 0, 1);
            var second = connector.FetchDatas(Ctx, 1, 5);
            // Shop 10: 24 + 24 + 24 + 26.40 = 98.40, maximum 26.40, average 98.40 / 4 = 24.60.
            Assert.Equal(new object[] { 10L, "Boutique Web", 98.40m, 26.40m, 24.60m }, Values(first.Single(), "magasin", "somme", "max", "moyenne"));
            Assert.Equal(new object[] { 11L, "Dépôt", 98.00m }, Values(second.Single(), "magasin", "somme"));
            // Shop 11 has three sale rows, 20 + 48 + 30 = 98.00, so its average 32.666… is rounded
            // to two places before comparing.
            Assert.Equal(32.67m, decimal.Round((decimal)second[0].GetElement("moyenne"), 2));
        }

        [Fact]
        public void TotalsLineCoversEveryRowWhateverThePageFetched()
        {
            var connector = Report(new ConnectorDesc.SortingField() { UID = Taille });
            // Fetching only the second page first shows that the totals are not limited to the
            // rows of the last page fetched.
            connector.FetchDatas(Ctx, 1, 1);
            var total = connector.FetchTotal(Ctx);
            var rows = connector.FetchDatas(Ctx, 0, -1);
            // The totals line has id 0 and no shop, since the shop field is not aggregated.
            Assert.Equal(0, total.GetId());
            Assert.Null(total.GetElement("magasin"));
            Assert.Equal(rows.Sum(r => (decimal)r.GetElement("somme")), total.GetElement("somme"));
            // The totals max is taken over single sale rows: the 48.00 sale of two M in shop 11
            // beats every other amount.
            Assert.Equal(48.00m, total.GetElement("max"));
            // Keys 1, 2, 3 are the size order values: S 24 + 24 + 20 = 68.00, M 24 + 48 = 72.00, L
            // 26.40 + 30 = 56.40.
            Assert.Equal(new object[] { 68.00m, 72.00m, 56.40m }, new object[] { 1, 2, 3 }.Select(k => total.GetElement("somme", null, k)));

            // A size that nothing was sold in: its column of the totals line is empty.
            TestSite.Sql("INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (4, 'XL', 4)");
            // Sorting on the size label instead makes the labels the detail keys.
            connector = Report(new ConnectorDesc.SortingField() { UID = "libelle_taille" });
            // The custom detail query lists every size, XL included, so the totals line gets an XL
            // key even though none was sold; Init runs again so that the changed definition is
            // used.
            connector.GlobalDefinition.Fields[1].DetailCustomSQL = "SELECT libelle FROM libtaille ORDER BY ordre";
            connector.Init(Ctx);
            // XL exists as a key but has no sales, so its total is null rather than zero.
            Assert.Equal(new object[] { 68.00m, null }, new[] { "S", "XL" }.Select(k => connector.FetchTotal(Ctx).GetElement("somme", null, k)));
        }

        [Theory]
        [InlineData(Taille, null)]
        [InlineData("libelle_taille", "tailles")]
        public void DetailColumnsOnePerSizeInTheSizesOrder(string element, string libQuery)
        {
            // Both cases, the order element alone or the label with the "tailles" library query
            // for its order, must give the keys S, M, L in that order.
            var connector = Report(new ConnectorDesc.SortingField() { UID = element, LibUID = libQuery });
            var keys = connector.GetDetails("somme").Cast<object>().ToArray();
            Assert.Equal(3, keys.Length);
            var rows = connector.FetchDatas(Ctx, 0, -1);
            // Shop 10 per size: S 24 + 24 = 48.00, M 24.00, L 26.40.
            Assert.Equal(new object[] { 48.00m, 24.00m, 26.40m }, keys.Select(k => rows[0].GetElement("somme", null, k)));
            // Shop 11: S 20.00, M 48.00 for the two units, L 30.00.
            Assert.Equal(new object[] { 20.00m, 48.00m, 30.00m }, keys.Select(k => rows[1].GetElement("somme", null, k)));
            // Only the field with DetailBy is split; asking max for a detail key gives null.
            Assert.Null(rows[0].GetElement("max", null, keys[0]));
        }

        [Fact]
        public void RowCountAndRefreshAfterTheParametersChange()
        {
            var connector = Report();
            // -1 means the count is not known yet, because nothing has been fetched.
            Assert.Equal(-1, connector.TotalRows);
            // Fetching a page of zero rows is enough to make the connector count all rows.
            connector.FetchDatas(Ctx, 0, 0);
            Assert.Equal(2, connector.TotalRows);
            // Changing the auto filter alone does not refresh the cached count, which stays 2
            // until InvalidateCache.
            connector.SetAutoFilterData("mag", 2);
            connector.FetchDatas(Ctx, 0, 0);
            Assert.Equal(2, connector.TotalRows);
            connector.InvalidateCache();
            Assert.Equal(-1, connector.TotalRows);
            // After invalidation the mag = 2 filter applies, only shop 11 is left, and the count
            // becomes 1.
            Assert.Equal(11L, connector.FetchDatas(Ctx, 0, 10).Single().GetId());
            Assert.Equal(1, connector.TotalRows);
        }

        [Theory]
        [InlineData(null, "2026-01-01", new long[] { 10, 11 }, 196.40)]
        [InlineData("2", "2026-01-01", new long[] { 11 }, 98.00)]
        [InlineData("1", "2026-01-07", new long[] { 10 }, 26.40)]
        public void ParametersRestrictTheRowsAndReplacementsApply(string mag, string debut, long[] shops, double total)
        {
            // Shop code 2 is shop 11; with code 1 and the later start, only the 26.40 L sale of
            // shop 10 remains.
            var connector = Report(debut: debut, mag: mag);
            var rows = connector.FetchDatas(Ctx, 0, -1);
            // Row ids come back in shop-name order, Boutique Web (10) before Dépôt (11).
            Assert.Equal(shops, rows.Select(r => (long)r.GetId()));
            Assert.Equal((decimal)total, rows.Sum(r => (decimal)r.GetElement("somme")));
        }

        [Fact]
        public void FieldsWithASqlOrAUserFilterCountOnlyTheRowsTheyKeep()
        {
            // No replacements are passed and Ventes(where: null) sets no filter, so every sale of
            // both shops counts.
            var connector = new SqlConnector(Library(), new Rights(), null);
            var large = Field("qte_L", "quantite", VReportAgregatMode.AGMODE_SUM);
            // The SQL filter uses the t alias from the join in Ventes, so it depends on that
            // alias.
            large.SQLFilter = "t.libelle = 'L'";
            var cher = Field("qte_30", "quantite", VReportAgregatMode.AGMODE_SUM);
            // The XML filter keeps sales of 30 or more in any shop not named "l'autre"; the name
            // value holds an apostrophe.
            cher.XMLFilter = "<filtre><condition champ=\"vente.montant\" operateur=\"&gt;=\" valeur=\"30\"/><condition champ=\"magasin.nom\" operateur=\"&lt;&gt;\" valeur=\"l'autre\"/></filtre>";
            connector.GlobalDefinition = new ConnectorDesc()
            {
                FromQueries = new[] { Ventes(where: null) },
                Fields = new[] { Field("qte", "quantite", VReportAgregatMode.AGMODE_SUM), large, cher }
            };
            connector.Init(Ctx);
            // No sorting is defined, so the rows are ordered by id here before comparing.
            var rows = connector.FetchDatas(Ctx, 0, -1).OrderBy(r => (long)r.GetId()).ToList();
            // Shop 10 sold four units, one of them L, and none at 30 or more, so qte_30 is null
            // rather than 0.
            Assert.Equal(new object[] { 10L, 4L, 1L, null }, Values(rows[0], "qte", "qte_L", "qte_30"));
            // Shop 11: 1 + 2 + 1 = 4 units, one of them L; the 48.00 sale (2 units) and the 30.00
            // sale (1 unit) reach 30, giving 3.
            Assert.Equal(new object[] { 11L, 4L, 1L, 3L }, Values(rows[1], "qte", "qte_L", "qte_30"));
        }
    }
}
