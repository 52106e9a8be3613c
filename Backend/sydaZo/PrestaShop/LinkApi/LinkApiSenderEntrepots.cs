/*
 * Exports warehouses, meaning the rows of magasin that are not quarantined and whose number is in
 * the configured stock store list, together with the country name from pays, tracked under the
 * "warehouses" revision key. Each row becomes one XML element holding reference, name, address and
 * phone fields.
 */
using RepCommon;
using RepGestionBase;
using System;
using System.Collections.Generic;
using System.Xml;

namespace sydaZo.PrestaShop.LinkApi
{
    public class LinkApiSenderEntrepots : LinkApiSender
    {
        /// <summary>
        /// Ordering and the cursor use m.no_magasin, and the single "m" entry makes m.t_lastmodif
        /// the change timestamp, so a change to the joined country row alone does not re-export a
        /// warehouse.
        /// </summary>
        public LinkApiSenderEntrepots(LinkApi api) : base(
            api, 
            "Exportation des entrepôts", 
            "warehouses", 
            "m.no_magasin", 
            new SqlField[] {
                new SqlField("m.code_magasin", "ref"),
                new SqlField("m.nom", "name"),
                new SqlField("m.adresse1", "address1"),
                new SqlField("m.adresse2", "address2"),
                new SqlField("m.code_postal", "postcode"),
                new SqlField("m.ville", "city"),
                new SqlField("p.pays", "country"),
                new SqlField("m.tel1", "phone"),
                new SqlField("m.tel2", "phone_mobile")
            },
            $@"FROM magasin AS m
                                        LEFT JOIN pays AS p ON (p.no_pays = m.no_pays)
                                        WHERE
                                            m.quarantaine = 0 AND m.no_magasin IN ({StringSQL.GenerationIN(api.Configuration.NosMagasinStock)})",
            new string[] {
                "m"
            })
        {
        }

        /// <summary>
        /// Writes each row as a "manufacturer" element, using the aliases set in the constructor;
        /// NULL text columns become empty elements through GetString. It always returns true, so
        /// every batch that has rows is sent.
        /// </summary>
        protected override bool BuildData(ContexteMetier ctx, XmlWriter xmlOutput, Dictionary<string, int> indexes, object[] data)
        {
            xmlOutput.WriteStartElement("manufacturer");
            xmlOutput.WriteElementString("ref", Convert.ToString(data[indexes["ref"]]));
            xmlOutput.WriteElementString("name", _API.TTPGenericLabel(data[indexes["name"]]));
            xmlOutput.WriteElementString("address1", GetString(data[indexes["address1"]]));
            xmlOutput.WriteElementString("address2", GetString(data[indexes["address2"]]));
            xmlOutput.WriteElementString("postcode", GetString(data[indexes["postcode"]]));
            xmlOutput.WriteElementString("city", GetString(data[indexes["city"]]));
            xmlOutput.WriteElementString("country", GetString(data[indexes["country"]]));
            xmlOutput.WriteElementString("phone", GetString(data[indexes["phone"]]));
            xmlOutput.WriteElementString("phone_mobile", GetString(data[indexes["phone_mobile"]]));
            xmlOutput.WriteEndElement();
            return true;
        }
    }
}
