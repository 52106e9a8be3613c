/*
 * Exports one stock element per critmod and size, carrying its codes, optional purchase and sale
 * prices, and the available quantity per warehouse. GetSQLJoin builds the FROM clause. Its inner
 * query groups articles of the configured stock shops by critmod and size into parallel arrays of
 * shop codes and quantities. The outer query drops quarantined critmods and models and blank or
 * dot size labels. The constructor reads the option bits once, and BuildData uses them to choose
 * which attributes and children each element gets.
 */
using sydaZo;
using RepGestionBase;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace sydaZo.PrestaShop.LinkApi
{
    public class LinkApiSenderStocks : LinkApiSender
    {
        #region Private Vars

        bool _DumpEAN;
        bool _DumpPA;
        bool _DumpPV;
        bool _DumpStock;

        #endregion

        #region API

        /// <summary>
        /// The row key is critmod and size joined by a dash, e.g. critmod 812 with size 3 gives
        /// "812-3". The purchase and sale prices are the highest pa and pva among articles of that
        /// critmod and size in the reference shop.
        /// </summary>
        public LinkApiSenderStocks(LinkApi api)
            : base(api, "Exportation des stocks et des prix", "stocks", "CONCAT(ga.no_critmod, '-', ga.no_libtaille)",
                  new[]
              {
                  new SqlField("(SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod = ga.no_critmod AND icc.no_libtaille = ga.no_libtaille AND ic.type = 0)", "ref"),
                  new SqlField("(SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod = ga.no_critmod AND icc.no_libtaille = ga.no_libtaille AND ic.type = 1)", "ean"),
                  new SqlField("ga.entrepots", "entrepots"),
                  new SqlField("ga.stocks", "stocks"),
                  new SqlField(string.Format("(SELECT MAX(pa) FROM article WHERE no_critmod = ga.no_critmod AND no_libtaille = ga.no_libtaille AND no_magasin = {0})", api.Configuration.NoMagasinRef), "pa"),
                  new SqlField(string.Format("(SELECT MAX(pva) FROM article WHERE no_critmod = ga.no_critmod AND no_libtaille = ga.no_libtaille AND no_magasin = {0})", api.Configuration.NoMagasinRef), "pva"),
              },
                  GetSQLJoin(api),
                  new[] { "ga", "c", "m", "lt", "sic" }
                  ,null, true
                  )
        {
            // EAN, sale price and stock are written unless their disabling option bit is set. The
            // purchase price is written only when SyncPurchasePrice is set.
            _DumpEAN = (api.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontUseGENCODEToSync) == 0;
            _DumpPA = (api.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.SyncPurchasePrice) > 0;
            _DumpPV = (api.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontManagePrice) == 0;
            _DumpStock = (api.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync) == 0;
        }

        /// <summary>
        /// Writes the stock element and always returns true. Prices use two decimals with a dot
        /// separator and are written as stored, not divided by any tax rate. A null price formats
        /// as an empty string.
        /// </summary>
        protected override bool BuildData(ContexteMetier ctx, XmlWriter xmlOutput, Dictionary<string, int> indexes, object[] data)
        {
            xmlOutput.WriteStartElement("stock");
            xmlOutput.WriteAttributeString("ref", GetString(data[indexes["ref"]]));
            if (_DumpEAN)
                xmlOutput.WriteAttributeString("ean", GetString(data[indexes["ean"]]));
            if (_DumpPA)
                xmlOutput.WriteAttributeString("w_price", string.Format(CultureInfo.InvariantCulture, "{0:F2}", data[indexes["pa"]]));
            if (_DumpPV)
                xmlOutput.WriteAttributeString("s_price", string.Format(CultureInfo.InvariantCulture, "{0:F2}", data[indexes["pva"]]));

            if (_DumpStock)
            {
                // entrepots and stocks come from two aggregates over the same group, and index i
                // of one is paired with index i of the other. E.g. entrepots {3, 7} with stocks
                // {5, -2} yields wh id 3 holding 5 and wh id 7 holding -2. Quantities are stock
                // minus qrev, so they can be negative.
                for (int i = 0; i < ((short[])data[indexes["entrepots"]]).Length; i++)
                {
                    short entNo = ((short[])data[indexes["entrepots"]])[i];
                    int entStock = ((int[])data[indexes["stocks"]])[i];
                    xmlOutput.WriteStartElement("wh");
                    xmlOutput.WriteAttributeString("id", GetString(entNo));
                    xmlOutput.WriteValue(entStock);
                    xmlOutput.WriteEndElement();
                }
            }
            xmlOutput.WriteEndElement();
            return true;
        }

        /// <summary>
        /// Builds the FROM clause for the base query. Inside the grouped subquery, m is the shop
        /// table; outside it, m is the model table.
        /// </summary>
        static string GetSQLJoin(LinkApi api)
        {
            // Only non-quarantined articles in non-quarantined shops listed in NosMagasinStock are
            // grouped. t_lastmodif is the latest change among the grouped articles.
            string gaPart = string.Format(@"SELECT a.no_critmod, a.no_libtaille,
                                            ARRAY_AGG(m.code_magasin) AS entrepots,
                                            ARRAY_AGG(a.stock - a.qrev) AS stocks,
                                            MAX(a.t_lastmodif) AS t_lastmodif
                                            FROM article AS a
                                            LEFT JOIN magasin AS m ON (m.no_magasin = a.no_magasin)
                                            WHERE
                                                a.quarantaine = 0 AND m.quarantaine = 0 AND a.no_magasin IN ({0})
                                            GROUP BY a.no_critmod, a.no_libtaille
                                        ",
                                        RepCommon.StringSQL.GenerationIN(api.Configuration.NosMagasinStock));

            // Wraps the grouped rows as ga and keeps only those whose critmod and model are not
            // quarantined and whose size label is neither empty nor a dot.
            return string.Format(@" FROM ({0}) AS ga
                                            LEFT JOIN libtaille AS lt ON (lt.no_libtaille = ga.no_libtaille)
                                            LEFT JOIN critmod AS c ON (c.no_critmod = ga.no_critmod)
                                            LEFT JOIN si_critmod AS sic ON (sic.no_critmod = c.no_critmod AND sic.no_si_site = {1})
                                            LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)                                            
                                            WHERE
                                                c.quarantaine = 0 AND m.quarantaine = 0 AND
                                                lt.libelle <> '.' AND lt.libelle <> ''
                                        ", gaPart, api.Configuration.NoSite);
        }

        #endregion
    }
}
