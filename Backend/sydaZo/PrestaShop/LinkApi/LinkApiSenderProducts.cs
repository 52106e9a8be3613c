/*
 * Exports catalogue models as XML product elements, one per model. The base query returns one row
 * per article, so BuildData keeps a set of model numbers, reset in OnClean, and skips repeats. For
 * a publishable model it loads the model's sellable articles in the reference shop as
 * combinations, then writes labels, prices, dimensions, sizes and photos. Labels for categories,
 * levels, brands, sizes, collections and tax rates come from per-kind lookup maps that
 * GetPrefetchLibelle loads on first use and reloads whenever an id is missing.
 */
using sydaZo;
using RepGestionBase;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace sydaZo.PrestaShop.LinkApi
{
    public class LinkApiSenderProducts : LinkApiSender
    {
        #region Private Vars

        /// <summary>
        /// Kinds of lookup map cached in _PrefetchedData. Each value has its own query in
        /// ReloadPrefetchData. Taxe1 maps a tax group to its rate as text rather than to a label.
        /// </summary>
        private enum PrefetchData
        {
            Categorie1,
            Categorie2,
            Categorie3,
            Categorie4,
            Niveau1,
            Niveau2,
            Niveau3,
            Niveau4,
            Rayon,
            Famille,
            SousFamille,
            Collection,
            Taille,
            Marque,
            Taxe1
        }

        /// <summary>
        /// Cache of id-to-text maps per lookup kind. A kind is absent until first used, and each
        /// reload replaces its whole map, so entries are never updated one by one.
        /// </summary>
        private Dictionary<PrefetchData, Dictionary<long, string>> _PrefetchedData = new Dictionary<PrefetchData, Dictionary<long, string>>();
        /// <summary>
        /// Model numbers already written during the current run. The set is created only in
        /// OnClean, so BuildData depends on OnClean having run first.
        /// </summary>
        private HashSet<long> _ProductsDone;

        private bool _DumpPA;
        /// <summary>
        /// True unless the DontManagePrice option bit is set. It gates the tax-exclusive price
        /// elements on the product and on each combination, and also the ecotax element.
        /// </summary>
        private bool _DumpPV;

        #endregion

        #region Private Helpers

        /// <summary>
        /// Builds a two-column query, id then label, over every row of the table. The label is the
        /// site-specific text from si_&lt;table&gt; for the configured site when it is non-blank,
        /// else the table's own mainLib column, else 'inconnue'. Both are trimmed first, so a label
        /// made only of spaces counts as blank. The table name also supplies the id column, e.g.
        /// "rayon" selects no_rayon and joins si_rayon.
        /// </summary>
        private string HelperCommonLibSqlQueryForSi(string table, string siLib = "libelle", string mainLib = "libelle")
        {
            return string.Format(@"SELECT c.no_{0}, TRIM(COALESCE(NULLIF(TRIM(si.{1}), ''), NULLIF(TRIM(c.{2}), ''), 'inconnue')) 
                                            FROM {0} AS c LEFT JOIN si_{0} AS si ON (si.no_{0} = c.no_{0} AND si.no_si_site = {3})",
                                            table,
                                            siLib,
                                            mainLib,
                                            _API.Configuration.NoSite);
        }

        /// <summary>
        /// Replaces the whole cached map for dataType with a fresh query result. Every PrefetchData
        /// value has a case below, so a known kind never leaves the query string empty.
        /// </summary>
        private void ReloadPrefetchData(ContexteMetier ctx, PrefetchData dataType)
        {
            if (!_PrefetchedData.ContainsKey(dataType))
            {
                // The null placeholder is overwritten by the query result at the end of this
                // method.
                _PrefetchedData.Add(dataType, null);
            }

            // On réduit les requêtes
            string request = "";
            switch (dataType)
            {
                // Sizes and collections are read straight from their own tables, with no
                // site-specific label.
                case PrefetchData.Taille: request = "SELECT no_libtaille, libelle FROM libtaille"; break;
                case PrefetchData.Collection: request = "SELECT no_collection, libelle FROM collection"; break;
                case PrefetchData.Categorie1: request = HelperCommonLibSqlQueryForSi("categorie1", "libelle", "libelle"); break;
                case PrefetchData.Categorie2: request = HelperCommonLibSqlQueryForSi("categorie2", "libelle", "libelle"); break;
                case PrefetchData.Categorie3: request = HelperCommonLibSqlQueryForSi("categorie3", "libelle", "libelle"); break;
                case PrefetchData.Categorie4: request = HelperCommonLibSqlQueryForSi("categorie4", "libelle", "libelle"); break;
                case PrefetchData.Niveau1: request = HelperCommonLibSqlQueryForSi("niveau1", "libelle", "libelle"); break;
                case PrefetchData.Niveau2: request = HelperCommonLibSqlQueryForSi("niveau2", "libelle", "libelle"); break;
                case PrefetchData.Niveau3: request = HelperCommonLibSqlQueryForSi("niveau3", "libelle", "libelle"); break;
                case PrefetchData.Niveau4: request = HelperCommonLibSqlQueryForSi("niveau4", "libelle", "libelle"); break;
                case PrefetchData.Rayon: request = HelperCommonLibSqlQueryForSi("rayon", "libelle", "libelle"); break;
                case PrefetchData.Famille: request = HelperCommonLibSqlQueryForSi("famille", "libelle", "libelle"); break;
                case PrefetchData.SousFamille: request = HelperCommonLibSqlQueryForSi("sous_famille", "libelle", "libelle"); break;
                // Brands fall back to the nom column instead of libelle when no site label exists.
                case PrefetchData.Marque: request = HelperCommonLibSqlQueryForSi("marque", "libelle", "nom"); break;

                case PrefetchData.Taxe1:
                    // Maps each tax group to its highest order-1 rate currently in force (start
                    // inclusive, end exclusive) for the reference shop's country, skipping
                    // quarantined taxes. The rate is cast to text so it fits the shared
                    // long-to-string map, and BuildData parses it back.
                    request = string.Format(@"SELECT t.no_groupe_taxe, MAX(tt.taux)::VARCHAR FROM tauxtaxe AS tt LEFT JOIN taxe AS t ON (t.no_taxe = tt.no_taxe) WHERE NOW() >= tt.date_debut AND NOW() < tt.date_fin AND t.no_pays = {0} AND t.ordre = 1 AND t.quarantaine = 0 GROUP BY t.no_groupe_taxe", 
                                _API.Configuration.NoPaysMagRef, _API.Configuration.NoSite);
                    break;
            }

            // The 0 and 1 arguments select the id and text columns of the query.
            _PrefetchedData[dataType] = ctx.SqlQueryMap<long, string>(request, 0, 1);
        }

        /// <summary>
        /// Returns the cached text for id, loading the kind on first use. A miss triggers one full
        /// reload, so rows added since the last load are found. If the id is still missing after
        /// that reload, the dictionary indexer throws KeyNotFoundException. A null id converts to 0
        /// and is looked up like any other number.
        /// </summary>
        private string GetPrefetchLibelle(ContexteMetier ctx, PrefetchData dataType, object id)
        {
            long no = Convert.ToInt64(id);
            if (!_PrefetchedData.ContainsKey(dataType))
            {
                ReloadPrefetchData(ctx, dataType);
            }

            if (!_PrefetchedData[dataType].ContainsKey(no))
                 ReloadPrefetchData(ctx, dataType);
             
            return _PrefetchedData[dataType][no];
        }

        #endregion

        #region API

        /// <summary>
        /// Gives the base sender a title, the products element name, the model number as row key,
        /// the model-level fields and a FROM clause. That clause joins each article to its size,
        /// critmod, levels, model, product tree, brand and categories, plus their site rows for the
        /// configured site. Rows are therefore per article. The quarantaine field is true when any
        /// of the joined article, critmod, model, tree or category rows is quarantined, when the
        /// critmod has no positive site publication, or when the size label is blank or a dot.
        /// </summary>
        public LinkApiSenderProducts(LinkApi api)
            : base(api, "Exportation des produits", "products", "mo.no_modele",
                  new[]
              {
                  new SqlField("(SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON(ic.no_code = icc.no_code) LEFT JOIN critmod AS icrit ON (icrit.no_critmod = icc.no_critmod) WHERE icrit.no_modele = mo.no_modele AND ic.type = 0)", "refs"),
                  new SqlField("(art.quarantaine <> 0 OR crit.quarantaine <> 0 OR mo.quarantaine <> 0 OR rfs.quarantaine <> 0 OR fam.quarantaine <> 0 OR ray.quarantaine <> 0 OR sicrit.published IS NULL OR sicrit.published <= 0 OR lt.quarantaine <> 0 OR cat1.quarantaine <> 0 OR cat2.quarantaine <> 0 OR cat3.quarantaine <> 0 OR cat4.quarantaine <> 0 OR TRIM(lt.libelle) = '.' OR TRIM(lt.libelle) = '')", "quarantaine"),
                  new SqlField("mo.code_modele"),
                  new SqlField("mo.libelle"),
                  new SqlField("simo.libelle"),
                  new SqlField("mo.no_marque"),
                  new SqlField("mo.no_categorie1"),
                  new SqlField("mo.no_categorie2"),
                  new SqlField("mo.no_categorie3"),
                  new SqlField("mo.no_categorie4"),
                  new SqlField("mo.no_sous_famille"),
                  new SqlField("fam.no_famille"),
                  new SqlField("ray.no_rayon"),
                  new SqlField("mo.poids"),
                  new SqlField("mo.volume"),
                  new SqlField("mo.ecotaxeht"),
                  new SqlField("mo.no_groupe_taxe"),
              },
                  string.Format(@"FROM article AS art
                                    LEFT JOIN libtaille AS lt ON (lt.no_libtaille = art.no_libtaille)
                                        LEFT JOIN critmod AS crit ON (crit.no_critmod = art.no_critmod)

                                        LEFT JOIN niveau1 AS niv1 ON (niv1.no_niveau1 = crit.no_niveau1)
                                        LEFT JOIN niveau2 AS niv2 ON (niv2.no_niveau2 = crit.no_niveau2)
                                        LEFT JOIN niveau3 AS niv3 ON (niv3.no_niveau3 = crit.no_niveau3)
                                        LEFT JOIN niveau4 AS niv4 ON (niv4.no_niveau4 = crit.no_niveau4)

                                        LEFT JOIN modele AS mo ON (mo.no_modele = crit.no_modele)
                                        LEFT JOIN sous_famille AS rfs ON (rfs.no_sous_famille = mo.no_sous_famille)
                                        LEFT JOIN famille AS fam ON (fam.no_famille = rfs.no_famille)
                                        LEFT JOIN rayon AS ray ON (ray.no_rayon = fam.no_rayon)                                        
                                        LEFT JOIN marque AS ma ON (ma.no_marque = mo.no_marque)
                                        LEFT JOIN categorie1 AS cat1 ON (cat1.no_categorie1 = mo.no_categorie1)
                                        LEFT JOIN categorie2 AS cat2 ON (cat2.no_categorie2 = mo.no_categorie2)
                                        LEFT JOIN categorie3 AS cat3 ON (cat3.no_categorie3 = mo.no_categorie3)
                                        LEFT JOIN categorie4 AS cat4 ON (cat4.no_categorie4 = mo.no_categorie4)

                                        LEFT JOIN si_critmod AS sicrit ON (sicrit.no_critmod = crit.no_critmod AND sicrit.no_si_site = {0})
                                        LEFT JOIN si_niveau1 AS siniv1 ON (siniv1.no_niveau1 = crit.no_niveau1 AND siniv1.no_si_site = {0})
                                        LEFT JOIN si_niveau2 AS siniv2 ON (siniv2.no_niveau2 = crit.no_niveau2 AND siniv2.no_si_site = {0})
                                        LEFT JOIN si_niveau3 AS siniv3 ON (siniv3.no_niveau3 = crit.no_niveau3 AND siniv3.no_si_site = {0})
                                        LEFT JOIN si_niveau4 AS siniv4 ON (siniv4.no_niveau4 = crit.no_niveau4 AND siniv4.no_si_site = {0})
                                        LEFT JOIN si_modele AS simo ON (simo.no_modele = mo.no_modele AND simo.no_si_site = {0})
                                        LEFT JOIN si_marque AS sima ON (sima.no_marque = ma.no_marque AND sima.no_si_site = {0})
                                        LEFT JOIN si_sous_famille AS sirfs ON (sirfs.no_sous_famille = rfs.no_sous_famille AND sirfs.no_si_site = {0})
                                        LEFT JOIN si_famille AS sifam ON (sifam.no_famille = fam.no_famille AND sifam.no_si_site = {0})
                                        LEFT JOIN si_rayon AS siray ON (siray.no_rayon = ray.no_rayon AND siray.no_si_site = {0})
                                        LEFT JOIN si_categorie1 AS sicat1 ON (sicat1.no_categorie1 = cat1.no_categorie1 AND sicat1.no_si_site = {0})
                                        LEFT JOIN si_categorie2 AS sicat2 ON (sicat2.no_categorie2 = cat2.no_categorie2 AND sicat2.no_si_site = {0})
                                        LEFT JOIN si_categorie3 AS sicat3 ON (sicat3.no_categorie3 = cat3.no_categorie3 AND sicat3.no_si_site = {0})
                                        LEFT JOIN si_categorie4 AS sicat4 ON (sicat4.no_categorie4 = cat4.no_categorie4 AND sicat4.no_si_site = {0})
                                        WHERE TRUE
                                        ",
                  api.Configuration.NoSite),
                  new[] { "lt", "crit", "mo", "ma", "rfs", "cat1", "cat2", "cat3", "cat4", "rfs", "fam", "ray", "simo", "sima", "sirfs", "sifam", "siray", "sicat1", "sicat2", "sicat3", "sicat4", "sicrit", "niv1", "niv2", "niv3", "niv4", "siniv1", "siniv2", "siniv3", "siniv4" }
                  , null, false
                  )
        {
            _DumpPA = (api.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.SyncPurchasePrice) > 0;
            // Both tests mask a single option bit, so other option bits do not affect these flags.
            _DumpPV = (api.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontManagePrice) == 0;
        }

        protected override void OnClean()
        {
            base.OnClean();

            // Each run starts with an empty set, so models written in an earlier run are sent
            // again.
            _ProductsDone = new HashSet<long>();
        }

        /// <summary>
        /// Writes one product element for the model in data and returns true. It returns false
        /// without writing anything when the model was already handled in this run. A model whose
        /// quarantaine field is true, or that has no qualifying article, is written as
        /// published="no" carrying only its ref attribute.
        /// </summary>
        protected override bool BuildData(ContexteMetier ctx, XmlWriter xmlOutput, Dictionary<string, int> indexes, object[] data)
        {
            // On vérifie si le produit n'est pas déjà traité
            long productNo = Convert.ToInt64(data[indexes["no_modele"]]);
            // Base rows arrive one per article, so the same model comes several times, and only
            // its first row produces output.
            if (_ProductsDone.Contains(productNo))
                return false;
            _ProductsDone.Add(productNo);
            // Suite du traitement
            xmlOutput.WriteStartElement("product");
            // The ref attribute holds the comma-joined type-0 codes of every critmod of the model.
            xmlOutput.WriteAttributeString("ref", GetString(data[indexes["refs"]]));

            // A true quarantaine value skips the combination lookup entirely.
            bool mustPublish = !Convert.ToBoolean(data[indexes["quarantaine"]]);
            if (!mustPublish)
            {
                xmlOutput.WriteAttributeString("published", "no");
            }
            else
            {
                // artIndexes maps combination column names to positions. It is filled from the
                // reader, so later lookups use the aliases written in the query below.
                var artIndexes = new Dictionary<string, int>();
                List<object[]> combinations = new List<object[]>();

                // Loads one row per sellable article of this model in the reference shop. An
                // article qualifies when it and its critmod are not quarantined, the critmod is
                // published for the site, the size label is non-blank and not a dot, and pva is
                // positive. Rows are ordered by size order, then critmod, which fixes the order of
                // combinations and collections in the output. data[0] supplies the model number.
                ctx.SQLReader(string.Format(@"SELECT  
                                                    (SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod = a.no_critmod AND icc.no_libtaille = a.no_libtaille AND ic.type = 0) AS ean13,
                                                    (SELECT MIN(TRIM(ic.code)) FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod = a.no_critmod AND icc.no_libtaille = a.no_libtaille AND a.quarantaine = 0 AND ic.type = 1) AS gencode,                                                    
                                                    a.pva,
                                                    c.no_niveau1 AS c_no_niveau1, c.no_niveau2 AS c_no_niveau2, c.no_niveau3 AS c_no_niveau3, c.no_niveau4 AS c_no_niveau4,
                                                    c.no_collection AS c_no_collection,
                                                    a.no_libtaille as a_no_libtaille,
                                                    (SELECT STRING_AGG(lspi.no_photo::VARCHAR, ',') FROM (SELECT lsp.no_photo FROM listesequencephoto AS lsp WHERE lsp.no_sequencephoto = c.no_sequencephoto ORDER BY lsp.index) AS lspi) AS photos
                                                FROM article AS a
                                                LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod)
                                                LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille)
                                                LEFT JOIN si_critmod AS sic ON (sic.no_critmod = c.no_critmod AND sic.no_si_site = {0})
                                                WHERE 
                                                    a.quarantaine = 0 AND c.quarantaine = 0 AND sic.published > 0 AND 
                                                    c.no_modele = {1} AND a.no_magasin = {2} AND TRIM(lt.libelle) <> '' AND TRIM(lt.libelle) <> '.' AND a.pva > 0
                                                ORDER BY lt.ordre ASC, c.no_critmod ASC
                                                    ",
                    _API.Configuration.NoSite,
                    data[0],
                    _API.Configuration.NoMagasinRef),
                    (reader, result) =>
                    {
                        // Column positions are recorded before any row is read, so each row array
                        // can be indexed by name.
                        for (int i = 0; i < result.DataReader.FieldCount; i++)
                        {
                            artIndexes.Add(result.DataReader.GetName(i), i);
                        }
                        while (result.DataReader.Read())
                        {
                            object[] values = new object[result.DataReader.FieldCount];
                            result.DataReader.GetValues(values);
                            combinations.Add(values);
                        }
                    }
                );

                // A model with no sellable article is sent unpublished, even though its own
                // quarantaine field was false.
                if (combinations.Count == 0)
                {
                    xmlOutput.WriteAttributeString("published", "no");
                }
                else
                {
                    xmlOutput.WriteAttributeString("published", "yes");

                    List<long[]> levelList = new List<long[]>();
                    // Starts at -1 as a not-yet-set marker, and the loop keeps the lowest pva.
                    // Since the query keeps only positive pva, the first row always replaces the
                    // marker. E.g. pva values 29.90, 24.90 and 27.00 leave 24.90.
                    decimal priceToSet = decimal.MinusOne;
                    foreach(var row in combinations)
                    {
                        decimal pvCandidate = (decimal)row[artIndexes["pva"]];
                        if (priceToSet < 0 || priceToSet > pvCandidate)
                            priceToSet = pvCandidate;

                        // Collects each combination's four level ids so LevelsUses can decide
                        // which levels to emit. levels[i] is later tested for niveau i+1.
                        levelList.Add(new long[]
                        {
                            Convert.ToInt64(row[artIndexes["c_no_niveau1"]]),
                            Convert.ToInt64(row[artIndexes["c_no_niveau2"]]),
                            Convert.ToInt64(row[artIndexes["c_no_niveau3"]]),
                            Convert.ToInt64(row[artIndexes["c_no_niveau4"]])
                        });
                    }
                    var levels = _API.LevelsUses(levelList);
                    // The rate text is parsed with the invariant culture and added to 1. E.g. a
                    // stored rate of "0.2" gives 1.2, so a pva of 24.00 becomes a pvht of 20.00.
                    // If the model's tax group has no current rate, the lookup throws.
                    var taxMultiplier = 1 + Convert.ToDecimal(GetPrefetchLibelle(ctx, PrefetchData.Taxe1, data[indexes["mo_no_groupe_taxe"]]), CultureInfo.InvariantCulture);

                    xmlOutput.WriteElementString("reference", _API.TTPGenericRef(data[indexes["mo_code_modele"]]));
                    // The name uses the site label first, then the model label, then the model
                    // code, as chosen by FirstNotNull.
                    xmlOutput.WriteElementString("name", _API.TTPGenericRef(LinkApi.FirstNotNull(new[] { Convert.ToString(data[indexes["simo_libelle"]]), Convert.ToString(data[indexes["mo_libelle"]]), Convert.ToString(data[indexes["mo_code_modele"]]) })));
                    xmlOutput.WriteElementString("manufacturer", GetPrefetchLibelle(ctx, PrefetchData.Marque, data[indexes["mo_no_marque"]]));
                    xmlOutput.WriteElementString("rayon", GetPrefetchLibelle(ctx, PrefetchData.Rayon, data[indexes["ray_no_rayon"]]));
                    xmlOutput.WriteElementString("famille", GetPrefetchLibelle(ctx, PrefetchData.Famille, data[indexes["fam_no_famille"]]));
                    xmlOutput.WriteElementString("rfs", GetPrefetchLibelle(ctx, PrefetchData.SousFamille, data[indexes["mo_no_sous_famille"]]));
                    xmlOutput.WriteElementString("categorie1", GetPrefetchLibelle(ctx, PrefetchData.Categorie1, data[indexes["mo_no_categorie1"]]));
                    xmlOutput.WriteElementString("categorie2", GetPrefetchLibelle(ctx, PrefetchData.Categorie2, data[indexes["mo_no_categorie2"]]));
                    xmlOutput.WriteElementString("categorie3", GetPrefetchLibelle(ctx, PrefetchData.Categorie3, data[indexes["mo_no_categorie3"]]));
                    xmlOutput.WriteElementString("categorie4", GetPrefetchLibelle(ctx, PrefetchData.Categorie4, data[indexes["mo_no_categorie4"]]));

                    // Each distinct collection among the combinations is written once, in
                    // combination order.
                    xmlOutput.WriteStartElement("collections");
                    var collectionsOnDone = new HashSet<long>();
                    foreach (var row in combinations)
                    {
                        long collNo = Convert.ToInt64(row[artIndexes["c_no_collection"]]);
                        if (!collectionsOnDone.Contains(collNo))
                        {
                            collectionsOnDone.Add(collNo);
                            xmlOutput.WriteElementString("collection", GetPrefetchLibelle(ctx, PrefetchData.Collection, collNo));
                        }
                    }
                    xmlOutput.WriteEndElement();

                    if (_DumpPV)
                    {
                        // The product price is the lowest combination pva divided by the tax
                        // multiplier, with two decimals and a dot separator.
                        xmlOutput.WriteElementString("pvht", string.Format(CultureInfo.InvariantCulture, "{0:F2}", priceToSet / taxMultiplier));
                        xmlOutput.WriteElementString("ecotax", string.Format(CultureInfo.InvariantCulture, "{0:F2}", data[indexes["mo_ecotaxeht"]]));
                    }

                    // The volume column is read as an int array holding depth, width and height at
                    // indexes 0, 1 and 2, each divided by 10. E.g. {300, 150, 80} gives depth
                    // 30.00, width 15.00 and height 8.00. Any other type, including null, writes
                    // no dimensions.
                    var dataVolume = data[indexes["mo_volume"]] as int[];
                    if (dataVolume != null)
                    {
                        xmlOutput.WriteElementString("width", string.Format(CultureInfo.InvariantCulture, "{0:F2}", dataVolume[1] / 10.0m));
                        xmlOutput.WriteElementString("height", string.Format(CultureInfo.InvariantCulture, "{0:F2}", dataVolume[2] / 10.0m));
                        xmlOutput.WriteElementString("depth", string.Format(CultureInfo.InvariantCulture, "{0:F2}", dataVolume[0] / 10.0m));
                    }
                    // Weight is an int divided by 1000, e.g. 1250 gives 1.25.
                    if (data[indexes["mo_poids"]] != null)
                        xmlOutput.WriteElementString("weigth", string.Format(CultureInfo.InvariantCulture, "{0:F2}", (int)data[indexes["mo_poids"]] / 1000.0m));

                    xmlOutput.WriteStartElement("combinations");

                    // Writes one combination element per qualifying article, in size order.
                    foreach (object[] combinaison in combinations)
                    {
                        xmlOutput.WriteStartElement("combination");
                        // The combination ref holds the comma-joined type-0 codes of its critmod
                        // and size. The ean13 element below carries the smallest type-1 code
                        // instead.
                        xmlOutput.WriteAttributeString("ref", GetString(combinaison[artIndexes["ean13"]]));

                        // A level is written only when LevelsUses flagged it for this model and
                        // the combination's id at that level is not 16384.
                        if (levels[0] && Convert.ToInt64(combinaison[artIndexes["c_no_niveau1"]]) != 16384L) 
                            xmlOutput.WriteElementString("niveau1", GetPrefetchLibelle(ctx, PrefetchData.Niveau1, combinaison[artIndexes["c_no_niveau1"]]));
                        if (levels[1] && Convert.ToInt64(combinaison[artIndexes["c_no_niveau2"]]) != 16384L)
                            xmlOutput.WriteElementString("niveau2", GetPrefetchLibelle(ctx, PrefetchData.Niveau2, combinaison[artIndexes["c_no_niveau2"]]));
                        if (levels[2] && Convert.ToInt64(combinaison[artIndexes["c_no_niveau3"]]) != 16384L)
                            xmlOutput.WriteElementString("niveau3", GetPrefetchLibelle(ctx, PrefetchData.Niveau3, combinaison[artIndexes["c_no_niveau3"]]));
                        if (levels[3] && Convert.ToInt64(combinaison[artIndexes["c_no_niveau4"]]) != 16384L)
                            xmlOutput.WriteElementString("niveau4", GetPrefetchLibelle(ctx, PrefetchData.Niveau4, combinaison[artIndexes["c_no_niveau4"]]));

                        xmlOutput.WriteElementString("taille", GetPrefetchLibelle(ctx, PrefetchData.Taille, combinaison[artIndexes["a_no_libtaille"]]));
                        xmlOutput.WriteElementString("ean13", GetString(combinaison[artIndexes["gencode"]]));

                        // Each combination price is its own pva, made tax-exclusive with the same
                        // multiplier as the product price.
                        if (_DumpPV)
                            xmlOutput.WriteElementString("pvht", string.Format(CultureInfo.InvariantCulture, "{0:F2}", ((decimal)combinaison[artIndexes["pva"]] / taxMultiplier)));

                        xmlOutput.WriteElementString("photos", GetString(combinaison[artIndexes["photos"]]));
                        // The same comma-separated photo list, ordered by its sequence index, is
                        // both written out and passed to EnqueuePhotos.
                        EnqueuePhotos(GetString(combinaison[artIndexes["photos"]]));

                        xmlOutput.WriteEndElement(); //fin de combination
                    }
                    xmlOutput.WriteEndElement(); //fin de combinations
                }
            }
            // Closes the product element on every path, whether published or not, so the element
            // is always well formed.
            xmlOutput.WriteEndElement();        //fin de product
            return true;
        }

        #endregion
    }
}
