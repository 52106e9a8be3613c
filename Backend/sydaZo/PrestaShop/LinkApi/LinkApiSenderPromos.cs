/*
 * Turns current sales and promotions into XML for the batched sender in LinkApiSender. The base
 * class runs the joined query over price lines, ordered by the greatest last modification of the
 * listed table aliases and then by article number, and buffers the rows before passing each one to
 * BuildData. On the first row for an article, BuildData runs a second query for all of that
 * article's current price lines and writes one "promos" element, with one "promo" child per dated
 * step. The set of articles already written is per-run state. EnqueueModifications resets it
 * through OnClean before reading and again afterwards.
 */
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Xml;

namespace sydaZo.PrestaShop.LinkApi
{
    /// <summary>
    /// Exports current sales and promotions for each article of the reference shop. It uses
    /// buffered mode because BuildData runs its own query per article.
    /// </summary>
    public class LinkApiSenderPromos : LinkApiSender
    {
        private bool _DumpEAN;
        private bool _DumpPV;
        /// <summary>
        /// Stays null until OnClean first runs. EnqueueModifications calls OnClean before any row
        /// is read, so BuildData always finds a set here.
        /// </summary>
        private HashSet<long> _ArticlesDone;

        /// <summary>
        /// Rows are price lines, so one article can appear many times; the article number is the
        /// reference field.
        /// </summary>
        public LinkApiSenderPromos(LinkApi api) : base(api, 
            "Exportation des soldes et promotions", 
            "promos", 
            "a.no_article", 
            new SqlField[] { 
                new SqlField("(SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod = a.no_critmod AND icc.no_libtaille = a.no_libtaille AND ic.type = 0)", "ref"),
                new SqlField("(SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod = a.no_critmod AND icc.no_libtaille = a.no_libtaille AND ic.type = 1)", "ean")
            },
            $@" FROM soldeprix AS sp
                                    LEFT JOIN soldemagasin AS sm ON (sm.no_soldemagasin = sp.no_soldemagasin)
                                    LEFT JOIN soldeentete AS se ON (se.no_soldeentete = sm.no_soldeentete)
                                    LEFT JOIN article AS a ON (a.no_article = sp.no_article)
                                    LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille)
                                    LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod)
                                    LEFT JOIN si_critmod AS sic ON (sic.no_critmod = a.no_critmod AND sic.no_si_site = {api.Configuration.NoSite})
                                    LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)                                            
                                    WHERE
                                        se.internet AND se.code = '' AND
                                        a.quarantaine = 0 AND c.quarantaine = 0 AND m.quarantaine = 0 AND
                                        sp.quarantaine = 0 AND se.quarantaine = 0 AND sm.quarantaine = 0 AND CURRENT_DATE <= sm.date_fin AND
                                        (sm.no_magasin = {api.Configuration.NoMagasinRef} OR sm.no_magasin IS NULL) AND a.no_magasin = {api.Configuration.NoMagasinRef} AND a.pva IS NOT NULL AND
                                        a.pva > 0 AND
                                        lt.libelle <> '.' AND lt.libelle <> ''
                                ",
            new string[] {
                "sp",
                "sm",
                "se",
                "a",
                "c",
                "m",
                "sic"
            },
            null,
            false)
        {
            // The EAN attribute is left out when the GENCODE sync option is set.
            this._DumpEAN = (api.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontUseGENCODEToSync) == 0;
            this._DumpPV = (api.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontManagePrice) == 0;
        }

        /// <summary>
        /// Called by the base class once per queued row, after the outer reader has closed. The
        /// return value only decides whether the batch is sent. The base class moves the sync pair
        /// to data[0] and data[1] whatever is returned.
        /// </summary>
        protected override bool BuildData(ContexteMetier ctx, XmlWriter xmlOutput, Dictionary<string, int> indexes, object[] data)
        {
            // Positions: 0 is the article number, 1 the last modification key, 2 ref, 3 ean.
            long no_article = Convert.ToInt64(data[0]);
            // Every price line of an article is written the first time the article is seen, so
            // later rows for it are skipped for the rest of the run. OnClean resets this set.
            if (_ArticlesDone.Contains(no_article))
            {
                // Nothing is written for a repeated article. The sync point still moves past this
                // row, so the skipped price line is not read again in this run.
                return false;
            }
            // The article is marked before its XML is written. A later row of the same article in
            // another batch of the same run is still skipped, because the set lives for the whole
            // run.
            _ArticlesDone.Add(no_article);
            // Exactly one promos element is written per article per run. It is closed after the
            // inner query, so it can be left with no promo child when none of the article's lines
            // has a step date.
            xmlOutput.WriteStartElement("promos");
            // data[2] is the comma-joined list of type 0 codes for the article's model and size. A
            // null aggregate becomes an empty attribute through Convert.ToString.
            xmlOutput.WriteAttributeString("for", Convert.ToString(data[2]));
            if (_DumpEAN)
            {
                // data[3] is the comma-joined list of type 1 codes, built the same way as the ref
                // list.
                xmlOutput.WriteAttributeString("ean", Convert.ToString(data[3]));
            }

            // Reads every current price line of the article, not only the row that changed. Each
            // time the article is sent, its element therefore describes the article's full set of
            // active sales and promotions. The same internet, code, quarantine, end date and shop
            // filters as the outer query are applied.
            ctx.SQLReader($@"SELECT se.promotion, 
                                                        sp.pvs1, sp.pvs2, sp.pvs3, sp.pvs4, sp.pvs5, sp.pvs6,
                                                        sp.p1, sp.p2, sp.p3, sp.p4, sp.p5, sp.p6,
                                                        sm.date1, sm.date2, sm.date3, sm.date4, sm.date5, sm.date6, sm.date_fin
                                                    FROM 
                                                        soldeprix AS sp
                                                        LEFT JOIN soldemagasin AS sm ON (sm.no_soldemagasin = sp.no_soldemagasin)
                                                        LEFT JOIN soldeentete AS se ON (se.no_soldeentete = sm.no_soldeentete)
                                                        WHERE
                                                            sp.no_article = {no_article} AND
                                                            se.internet AND se.code = '' AND
                                                            sp.quarantaine = 0 AND se.quarantaine = 0 AND sm.quarantaine = 0 AND CURRENT_DATE <= sm.date_fin AND
                                                            (sm.no_magasin = {_API.Configuration.NoMagasinRef} OR sm.no_magasin IS NULL)", delegate (SQLDirectReader reader, SQLReaderResult result)
                                                            {
                                                                IDataReader dr = result.DataReader;
                                                                // Each row is one price line. Several lines for the
                                                                // same article add their promo children under the
                                                                // same promos element.
                                                                while (dr.Read())
                                                                {
                                                                    // se.promotion true means promotion; otherwise it is
                                                                    // a sale, which starts at 08:00.
                                                                    bool solde = !dr.GetBoolean(0);
                                                                    // Columns: 0 promotion flag, 1 to 6 pvs1 to pvs6, 7
                                                                    // to 12 p1 to p6, 13 to 18 date1 to date6, 19
                                                                    // date_fin. Percentages are read from index 6+i and
                                                                    // dates from 12+i.
                                                                    int firstPrixIndex = 6 * 1 + 0;
                                                                    // With firstDateIndex 12, step i reads its date at
                                                                    // 12+i, so i=1 reads 13 (date1) and i=6 reads 18
                                                                    // (date6). The end of the last step is read at 12+7
                                                                    // = 19 (date_fin). With firstPrixIndex 6, step i
                                                                    // reads its rate at 6+i, so i=1 reads 7 (p1). The
                                                                    // pvs columns at 1 to 6 are selected but not read.
                                                                    int firstDateIndex = 6 * 1 + 6 + 0;
                                                                    // Steps are handled in date1 to date6 order. This
                                                                    // lets each step's end be taken from the next step's
                                                                    // start date.
                                                                    for (int i = 1; i <= 6; i++)
                                                                    {
                                                                        if (dr.GetString(firstDateIndex + i) != null)
                                                                        {
                                                                            var dt = dr.GetDateTime(firstDateIndex + i);
                                                                            // The time of day stored with the step date is
                                                                            // dropped. A promotion step therefore starts at
                                                                            // midnight of its date.
                                                                            DateTime gestionFrom = dt.Date;
                                                                            if (solde)
                                                                            {
                                                                                // For example, a sale step dated 5 March starts at 5
                                                                                // March 08:00, while a promotion step with the same
                                                                                // date starts at 5 March 00:00.
                                                                                gestionFrom = gestionFrom.AddHours(8);
                                                                            }
                                                                            DateTime gestionTo;
                                                                            // A step ends one second before the next step's
                                                                            // date, or at 23:59:59 on date_fin for the last
                                                                            // step. For example, date2 of 10 March gives a date1
                                                                            // step ending at 9 March 23:59:59.
                                                                            if (i == 6 || dr.GetString(firstDateIndex + (i + 1)) == null)
                                                                            {
                                                                                // The last step, or a step with no following date,
                                                                                // runs to the end of date_fin. For example, date_fin
                                                                                // 31 March gives an end of 31 March 23:59:59.
                                                                                gestionTo = dr.GetDateTime(firstDateIndex + 7).Date.AddDays(1).AddSeconds(-1);
                                                                            }
                                                                            else
                                                                            {
                                                                                // Only the date part of the next step is used. A
                                                                                // following sale step's 08:00 start therefore leaves
                                                                                // no gap before it; the two steps just meet at
                                                                                // midnight.
                                                                                gestionTo = dr.GetDateTime(firstDateIndex + (i + 1)).Date.AddSeconds(-1);
                                                                            }
                                                                            xmlOutput.WriteStartElement("promo");
                                                                            xmlOutput.WriteAttributeString("from", StringSQL.FormatSQLDateTime(gestionFrom));
                                                                            xmlOutput.WriteAttributeString("to", StringSQL.FormatSQLDateTime(gestionTo));
                                                                            // "1" marks a sale step and "0" a promotion step.
                                                                            // This follows the inverted se.promotion flag.
                                                                            xmlOutput.WriteAttributeString("solde", solde ? "1" : "0");
                                                                            // Every step is sent with the same type and tax
                                                                            // attributes; only the dates, the solde flag and the
                                                                            // rate change.
                                                                            xmlOutput.WriteAttributeString("type", "percentage");
                                                                            xmlOutput.WriteAttributeString("tax", "1");
                                                                            // The stored rate is a fraction, so 0.3 is sent as
                                                                            // 30.
                                                                            xmlOutput.WriteValue((dr.GetDecimal(firstPrixIndex + i) * 100).ToString(CultureInfo.InvariantCulture));
                                                                            // One promo element is written per dated step. A
                                                                            // price line with three step dates yields three
                                                                            // children.
                                                                            xmlOutput.WriteEndElement();
                                                                        }
                                                                    }
                                                                }
                                                            });

            // Closes the article's promos element only after the inner reader has finished, so all
            // price lines of the article sit inside it.
            xmlOutput.WriteEndElement();

            // Returns true even when no promo child was written. The empty promos element still
            // counts as data, so the batch is sent.
            return true;
        }

        /// <summary>
        /// Clears the per-run article set; the base class calls this at the start and the end of
        /// each run.
        /// </summary>
        protected override void OnClean()
        {
            // A new set is created rather than clearing the old one, because the field is still
            // null when the base class first calls OnClean.
            _ArticlesDone = new HashSet<long>();
        }
    }
}
