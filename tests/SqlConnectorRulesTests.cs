/*
 * Tests the rules the report connector rests on. It maps aggregate operations to SQL and runs them
 * against PostgreSQL to check the results. It merges fields computed over several FROM queries
 * into shared rows and a total, and it follows the sort direction. It builds grouped and
 * totalization queries, lists the tables of a FROM clause and turns user filter XML into SQL.
 * Library, Ventes, Field, Values, Report and Ctx come from the base class and supply the sales
 * data used in the numbers below.
 */
using System;
using System.Linq;
using Filters;
using IOLicence;
using ManagedReports.DataConnectors;
using ManagedReports.Elements;
using RepGestionSQL;
using VReport.Constantes;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The rules the report connector rests on: aggregates in SQL and in the merge of several
    /// queries, sort direction, the grouping of its queries, the tables of a FROM, user filters.
    /// </summary>
    public class SqlConnectorRulesTests : SqlConnectorTestBase
    {
        [Fact]
        public void SqlAggregatesRunOnTheDatabase()
        {
            // An empty field gives the literal "null", and Unique passes the field through without
            // an aggregate.
            Assert.Equal("null", SqlConnector.GetSqlAggregate(DataOperation.Sum, ""));
            Assert.Equal("x", SqlConnector.GetSqlAggregate(DataOperation.Unique, "x"));
            var expected = new[] { "MAX(x)", "MIN(x)", "SUM(x)", "AVG(x)", "ARRAY_ACCUM(x)" };
            // Count maps to ARRAY_ACCUM, not COUNT, as the expected list shows.
            var operations = new[] { DataOperation.Max, DataOperation.Min, DataOperation.Sum, DataOperation.Avg, DataOperation.Count };
            Assert.Equal(expected, operations.Select(o => SqlConnector.GetSqlAggregate(o, "x")));
            // Over 1, 2, 2 each aggregate must give one of the listed texts: max 2, min 1, sum 5,
            // average 1.6666666666666667, and the accumulated array {1,2,2}.
            var results = operations.Select(o => TestSite.Scalar("SELECT (" + SqlConnector.GetSqlAggregate(o, "x") + ")::text = ANY(ARRAY['2', '1', '5', '1.6666666666666667', '{1,2,2}'])::int FROM (VALUES (1), (2), (2)) AS t(x)"));
            Assert.All(results, r => Assert.Equal(1, r));
            // DCOUNT over the accumulated array {1,2,2} counts 2 distinct values.
            Assert.Equal(2, TestSite.Scalar("SELECT DCOUNT(ARRAY_ACCUM(x)) OVER () FROM (VALUES (1), (2), (2)) AS t(x)"));
            // An operation outside the mapping throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => SqlConnector.GetSqlAggregate((DataOperation)42, "x"));
        }

        [Theory]
        [InlineData(VReportAgregatMode.AGMODE_SUM, DataOperation.Sum)]
        [InlineData(VReportAgregatMode.AGMODE_AVG, DataOperation.Avg)]
        [InlineData(VReportAgregatMode.AGMODE_MIN, DataOperation.Min)]
        [InlineData(VReportAgregatMode.AGMODE_MAX, DataOperation.Max)]
        [InlineData(VReportAgregatMode.AGMODE_NONE, DataOperation.Unique)]
        public void AggregateModesMapToOperations(VReportAgregatMode mode, DataOperation operation)
        {
            Assert.Equal(operation, SqlConnector.AggregatModeToDataOperation(mode));
        }

        [Fact]
        public void ValuesFromSeveralQueriesMergeByTheirOperation()
        {
            var connector = new SqlConnector(Library(), new Rights(), null);
            connector.GlobalDefinition = new ConnectorDesc()
            {
                FromQueries = new[] { Ventes("a", "v.date_vente <= '2026-01-06'"), Ventes("b", "v.date_vente > '2026-01-06'") },
                Fields = new[]
                {
                    Field("somme", "montant", VReportAgregatMode.AGMODE_SUM, "*"), Field("max", "montant", VReportAgregatMode.AGMODE_MAX, "a, b"),
                    Field("somme_b", "montant", VReportAgregatMode.AGMODE_SUM, "b"), Field("somme_a", "montant", VReportAgregatMode.AGMODE_SUM)
                },
                Sorting = new[] { new ConnectorDesc.SortingField() { UID = "magasin" } }
            };
            connector.Init(Ctx);
            var rows = connector.FetchDatas(Ctx, 0, -1);
            // For shop 10 the all-query sum is 72.00 from a plus 26.40 from b, which gives 98.40.
            Assert.Equal(new object[] { 10L, 98.40m, 26.40m, 26.40m, 72.00m }, Values(rows[0], "somme", "max", "somme_b", "somme_a"));
            // For shop 11, 20.00 + 78.00 gives 98.00.
            Assert.Equal(new object[] { 11L, 98.00m, 48.00m, 78.00m, 20.00m }, Values(rows[1], "somme", "max", "somme_b", "somme_a"));
            // The total adds the rows for the sums (98.40 + 98.00 = 196.40) and keeps the larger
            // max, 48.00. Its first value is 0.
            Assert.Equal(new object[] { 0, 196.40m, 48.00m, 104.40m, 92.00m }, Values(connector.FetchTotal(Ctx), "somme", "max", "somme_b", "somme_a"));
        }

        [Theory]
        [InlineData(true, new long[] { 10, 11 })]
        [InlineData(false, new long[] { 11, 10 })]
        public void RowsFollowTheSortDirection(bool ascending, long[] shops)
        {
            // GetId returns the shop number used for sorting, ascending 10 then 11 or descending
            // 11 then 10.
            Assert.Equal(shops, Report(ascending: ascending).FetchDatas(Ctx, 0, -1).Select(r => (long)r.GetId()));
        }

        [Fact]
        public void QueriesGroupByTheirPlainFieldsAndTotalizeOverEveryRow()
        {
            // The 3 passed to the constructor is the query's UID, which the totalization query
            // keeps.
            var query = new SQLSelectQuery(3) { FromClause = "vente v", WhereClause = "(v.quantite > 0)", SecondWhereClause = "v.no_magasin IN (10)" };
            query.AddSelectField("v.no_magasin", "v.no_article", "SUM(v.montant)", "MIN(MIN(v.montant)) OVER(PARTITION BY v.no_article)");
            // GROUP BY lists the positions of the plain fields only, and the second WHERE clause
            // is joined with AND in parentheses.
            Assert.Equal("SELECT v.no_magasin, v.no_article, SUM(v.montant), MIN(MIN(v.montant)) OVER(PARTITION BY v.no_article) FROM vente v WHERE (v.quantite > 0) AND (v.no_magasin IN (10)) GROUP BY 1, 2", query.Query);
            var total = query.MakeTotalizationQuery(true);
            Assert.Equal(3, total.UID);
            // The totalization drops the second WHERE clause and the grouping. It puts NULL in
            // place of the plain fields and unwraps the window aggregate into MIN(v.montant).
            Assert.Equal("SELECT NULL, NULL, SUM(v.montant), MIN(v.montant) FROM vente v WHERE (v.quantite > 0)", total.Query);
            Assert.Equal(3, TestSite.Scalar("SELECT count(*) FROM (" + query.Query + ") AS q"));
            // The total is taken over every row, so 196.40 * 100 = 19640. This matches the sum of
            // the merge test above.
            Assert.Equal(19640, TestSite.Scalar("SELECT s * 100 FROM (" + total.Query + ") AS q(k, a, s, m)"));
        }

        [Fact]
        public void TablesOfAFromAndUserFiltersOnThem()
        {
            // Joined tables and comma-listed ones are taken with their alias, but tables inside
            // subqueries are not.
            var tables = FilterComponent.ExtractTablesFromQuery(" FROM vente v JOIN magasin AS m ON (m.no_magasin = v.no_magasin), libtaille LEFT JOIN (SELECT x FROM photo) AS p ON p.x = 1 WHERE v.no_article IN (SELECT no_article FROM article)");
            // A table without an alias gets its own name as its alias.
            Assert.Equal(new[] { "vente v", "magasin m", "libtaille libtaille" }, tables.Select(t => t.Table + " " + t.Alias));
            var cache = EMSQLField.PrepareEquivalentSQLFieldFor("vente v JOIN magasin m ON m.no_magasin = v.no_magasin");
            var schema = Ctx.Pool.BaseSchema;
            // Table-qualified columns are rewritten to the aliases of the prepared FROM.
            Assert.Equal("m.nom || v.montant", new EMSQLElement("e", "magasin.nom || vente.montant", ElementFieldType.TEXTE).EquivalentSQLFieldFor(schema, "", cache));
            // libtaille is not in the prepared FROM, so its column gives "null".
            Assert.Equal("null", new EMSQLField("libtaille.ordre").EquivalentSQLFieldFor(schema, "", cache));
            // vente.prix is also expected to give "null", although the table vente is in the FROM.
            Assert.Equal("null", new EMSQLField("vente.prix").EquivalentSQLFieldFor(schema, "", cache));

            var filter = new UserFilterComponent(Ctx.Pool, Ctx.UserParams, null);
            filter.FilterQuery("FROM vente v JOIN magasin m ON m.no_magasin = v.no_magasin");
            filter.XMLFilter = "<filtre><condition champ=\"magasin.nom\" operateur=\"like\" valeur=\"D'%\"/></filtre>";
            // The value's single quote is doubled in the generated LIKE.
            Assert.Equal("m.nom LIKE 'D''%'", filter.SQLFilter);
            filter.XMLFilter = "";
            // An empty filter yields an empty SQL condition.
            Assert.Equal("", filter.SQLFilter);
            // An operator outside the known set throws when the filter is set, so its text never
            // reaches SQL.
            Assert.Throws<NotSupportedException>(() => filter.XMLFilter = "<filtre><condition champ=\"magasin.nom\" operateur=\"; DROP\" valeur=\"x\"/></filtre>");
        }
    }
}
