/*
 * Gives each test a freshly reset database with the report sample loaded, and builds the parts of
 * a sales report connector over it. Library maps element UIDs to SQL columns, Ventes gives the
 * joined FROM and its WHERE, and Field builds one column. Report combines them into a connector
 * that is initialised on Ctx and ready to fetch, and Values flattens a fetched row for assertions.
 * xUnit creates a new instance for each test, so the constructor's reset runs before every test
 * and rows a test inserts do not reach the others.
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

namespace Backend.Tests
{
    /// <summary>
    /// The sales of the samples and a report over them, as the report engine builds it.
    /// </summary>
    public abstract class SqlConnectorTestBase
    {
        /// <summary>
        /// Element UID under which the size order column is registered; tests use it as a detail
        /// key beside the readable libelle_taille element.
        /// </summary>
        internal const string Taille = "{bf3f6e05-8e02-4246-bee7-3e7713b55e17}";

        /// <summary>
        /// Business context whose log goes into a StringWriter that nothing reads; every connector
        /// call in the tests passes it.
        /// </summary>
        internal readonly ContexteMetier Ctx = TestSite.Context(new StringWriter());

        protected SqlConnectorTestBase()
        {
            // The reset empties all tables and loads the default sample, so the report sample
            // below is loaded on top of it.
            TestSite.ResetDatabase();
            TestSite.Sql(File.ReadAllText(Path.Combine(TestSite.Root, "examples", "report_sample.sql")));
        }

        internal static EMElementLibrary Library()
        {
            // Each element here is a plain SQL column with its field type; fields in a
            // ConnectorDesc refer to elements by the dictionary key, not by SQL.
            var library = new EMElementLibrary();
            library.Elements.Add("magasin", new EMSQLElement("magasin", "magasin.nom", ElementFieldType.TEXTE));
            library.Elements.Add("montant", new EMSQLElement("montant", "vente.montant", ElementFieldType.MONETAIRE));
            library.Elements.Add("quantite", new EMSQLElement("quantite", "vente.quantite", ElementFieldType.ENTIER));
            library.Elements.Add("libelle_taille", new EMSQLElement("libelle_taille", "libtaille.libelle", ElementFieldType.TEXTE));
            // Both the key and the name are the GUID constant, so the detail tests can split on
            // the integer size order.
            library.Elements.Add(Taille, new EMSQLElement(Taille, "libtaille.ordre", ElementFieldType.ENTIER));
            // Library query that the detail theory names through LibUID to give the size keys
            // their order; it returns three columns.
            library.LibQueries.Add("tailles", new EMLibQuery() { SQLQuery = "SELECT libelle, ordre, libelle FROM libtaille" });
            return library;
        }

        /// <summary>
        /// The parameter tests expect both shops when the mag auto filter is null and only the
        /// matching shop code otherwise, while #debut# takes the start value; passing where: null
        /// keeps all sales.
        /// </summary>
        internal static ConnectorDesc.From Ventes(string id = "ventes", string where = "v.date_vente >= '#debut#' [{{mag}} AND m.code_magasin = {{mag}}]")
        {
            // JoinField is the shop number, which the tests read back as the row id (10 and 11).
            return new ConnectorDesc.From()
            {
                Id = id,
                Join = "vente v JOIN magasin m ON m.no_magasin = v.no_magasin JOIN article a ON a.no_article = v.no_article JOIN libtaille t ON t.no_libtaille = a.no_libtaille",
                Where = where,
                JoinField = "m.no_magasin"
            };
        }

        internal static ConnectorDesc.Field Field(string name, string element, VReportAgregatMode mode, string requestId = "")
        {
            // UID and Name are both set to name, so rows are read back by that one string;
            // RequestId stays empty unless given.
            return new ConnectorDesc.Field() { UID = name, Name = name, ElementUID = element, AgregatMode = mode, RequestId = requestId };
        }

        /// <summary>
        /// Builds the standard report: one row per shop, sorted by shop name, with the sum, max and
        /// average of sale amounts.
        /// </summary>
        internal SqlConnector Report(ConnectorDesc.SortingField detailBy = null, string debut = "2026-01-01", object mag = null, bool ascending = true)
        {
            var somme = Field("somme", "montant", VReportAgregatMode.AGMODE_SUM);
            // When detailBy is set, only the sum column is split into one value per key of that
            // sort field; max and average stay whole.
            somme.DetailBy = detailBy;
            // The replacement maps #DEBUT# to the given start, so changing debut narrows the sales
            // the filter keeps.
            var connector = new SqlConnector(Library(), new Rights(), new List<SqlConnector.ChampsRemplacement> { new SqlConnector.ChampsRemplacement("#DEBUT#", debut) });
            connector.GlobalDefinition = new ConnectorDesc()
            {
                FromQueries = new[] { Ventes() },
                Fields = new[]
                {
                    Field("magasin", "magasin", VReportAgregatMode.AGMODE_NONE), somme,
                    Field("max", "montant", VReportAgregatMode.AGMODE_MAX), Field("moyenne", "montant", VReportAgregatMode.AGMODE_AVG)
                },
                Sorting = new[] { new ConnectorDesc.SortingField() { UID = "magasin", Ascending = ascending } }
            };
            // Set before Init; when it is changed later, the row count only follows after
            // InvalidateCache, as the refresh test shows.
            connector.SetAutoFilterData("mag", mag);
            // Init must come after the definition and the auto filter are set; tests that change
            // the definition afterwards call Init again.
            connector.Init(Ctx);
            return connector;
        }

        internal static object[] Values(MetierData row, params string[] names)
        {
            // Row id first, then each named element in the given order, e.g. shop 10 with
            // "magasin", "somme" gives { 10L, "Boutique Web", 98.40m }.
            return new[] { row.GetId() }.Concat(names.Select(n => row.GetElement(n))).ToArray();
        }
    }
}
