using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IOLicence;
using ManagedReports.DataConnectors;
using ManagedReports.Elements;
using RepGestionBase;
using RepMetier;
using VReport.Constantes;

namespace Examples
{
    /// <summary>
    /// The report engine's part for a report of sales by shop: its element library and its
    /// connector description over the tables vente, magasin, article and libtaille; then a
    /// SqlConnector prints the page of rows asked for, the totals line and the row count.
    /// </summary>
    public static class Example002
    {
        private const string Usage = "usage: Examples.exe 002 [<start> <len>] [--mag <code_magasin>]";

        /// <summary>
        /// The UID the connector knows the size element by.
        /// </summary>
        private const string Taille = "{bf3f6e05-8e02-4246-bee7-3e7713b55e17}";

        private static readonly string[] Colonnes = { "magasin", "somme", "max", "moyenne", "qte_L", "qte_30" };

        public static int Run(ContexteMetier ctx, string[] args)
        {
            List<string> positional = args.ToList();
            string mag = null;
            int option = positional.IndexOf("--mag");
            if (option >= 0)
            {
                if (option + 1 >= positional.Count)
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                mag = positional[option + 1];
                positional.RemoveRange(option, 2);
            }
            if (positional.Count != 0 && positional.Count != 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            int start = positional.Count == 2 ? int.Parse(positional[0]) : 0;
            int len = positional.Count == 2 ? int.Parse(positional[1]) : -1;

            var library = new EMElementLibrary();
            library.Elements.Add("magasin", new EMSQLElement("magasin", "magasin.nom", ElementFieldType.TEXTE));
            library.Elements.Add("montant", new EMSQLElement("montant", "vente.montant", ElementFieldType.MONETAIRE));
            library.Elements.Add("quantite", new EMSQLElement("quantite", "vente.quantite", ElementFieldType.ENTIER));
            library.Elements.Add(Taille, new EMSQLElement(Taille, "libtaille.ordre", ElementFieldType.ENTIER));
            var connector = new SqlConnector(library, new Rights(), new List<SqlConnector.ChampsRemplacement>
            {
                // The definition names the first day of the period; the engine puts the date in.
                new SqlConnector.ChampsRemplacement("#debut#", "2026-01-01")
            });
            connector.GlobalDefinition = new ConnectorDesc()
            {
                FromQueries = new[]
                {
                    new ConnectorDesc.From()
                    {
                        Id = "ventes",
                        Join = "vente v JOIN magasin m ON m.no_magasin = v.no_magasin JOIN article a ON a.no_article = v.no_article JOIN libtaille t ON t.no_libtaille = a.no_libtaille",
                        Where = "v.date_vente >= '#debut#' [{{mag}} AND m.code_magasin = {{mag}}]",
                        JoinField = "m.no_magasin"
                    }
                },
                Fields = new[]
                {
                    new ConnectorDesc.Field() { UID = "f1", Name = "magasin", ElementUID = "magasin" },
                    new ConnectorDesc.Field() { UID = "f2", Name = "somme", ElementUID = "montant", AgregatMode = VReportAgregatMode.AGMODE_SUM, DetailBy = new ConnectorDesc.SortingField() { UID = Taille } },
                    new ConnectorDesc.Field() { UID = "f3", Name = "max", ElementUID = "montant", AgregatMode = VReportAgregatMode.AGMODE_MAX },
                    new ConnectorDesc.Field() { UID = "f4", Name = "moyenne", ElementUID = "montant", AgregatMode = VReportAgregatMode.AGMODE_AVG },
                    new ConnectorDesc.Field() { UID = "f5", Name = "qte_L", ElementUID = "quantite", AgregatMode = VReportAgregatMode.AGMODE_SUM, SQLFilter = "t.libelle = 'L'" },
                    new ConnectorDesc.Field() { UID = "f6", Name = "qte_30", ElementUID = "quantite", AgregatMode = VReportAgregatMode.AGMODE_SUM, XMLFilter = "<filtre><condition champ=\"vente.montant\" operateur=\"&gt;=\" valeur=\"30\"/></filtre>" }
                },
                Sorting = new[] { new ConnectorDesc.SortingField() { UID = "magasin" } }
            };
            connector.SetAutoFilterData("mag", mag);
            connector.Init(ctx);

            object[] tailles = connector.GetDetails("f2").Cast<object>().ToArray();
            Console.WriteLine(string.Join("\t", new[] { "no" }.Concat(Colonnes.Take(2)).Concat(tailles.Select(t => "taille " + t)).Concat(Colonnes.Skip(2))));
            foreach (MetierData row in connector.FetchDatas(ctx, start, len))
                Print(Convert.ToString(row.GetId(), CultureInfo.InvariantCulture), row, tailles);
            Print("total", connector.FetchTotal(ctx), tailles);
            Console.WriteLine("lignes : " + connector.TotalRows);
            return 0;
        }

        private static void Print(string no, MetierData row, object[] tailles)
        {
            Func<object, string> text = v => v is decimal ? ((decimal)v).ToString("0.00", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
            Console.WriteLine(string.Join("\t", new[] { no }
                .Concat(Colonnes.Take(2).Select(c => text(row.GetElement(c))))
                .Concat(tailles.Select(t => text(row.GetElement("somme", null, t))))
                .Concat(Colonnes.Skip(2).Select(c => text(row.GetElement(c))))));
        }
    }
}
