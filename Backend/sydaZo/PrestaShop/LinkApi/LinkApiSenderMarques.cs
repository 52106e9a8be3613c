/*
 * Exports the brands that pass the published filter, with the site label, description and photo
 * sequence of the configured site from si_marque, tracked under the "manufacturers" revision key.
 * Each brand becomes one XML element, and its photo numbers are queued for upload before the batch
 * file is sent.
 */
using RepGestionBase;
using System.Collections.Generic;
using System.Xml;

namespace sydaZo.PrestaShop.LinkApi
{
    public class LinkApiSenderMarques : LinkApiSender
    {
        /// <summary>
        /// The change timestamp is the greatest of the brand, its site row and its photo sequence,
        /// so editing any of them re-exports the brand; ref falls back to the brand name when the
        /// site label is NULL or empty.
        /// </summary>
        public LinkApiSenderMarques(LinkApi api) : base(
            api, 
            "Exportation des marques", 
            "manufacturers", 
            "m.no_marque", 
            new SqlField[] {
                new SqlField("COALESCE(NULLIF(sim.libelle, ''), m.nom)", "ref"),
                new SqlField("sim.description", "description"),
                new SqlField("sim.no_sequencephoto", "photos")
            },
            $@"FROM marque AS m
                                        LEFT JOIN si_marque AS sim ON (sim.no_marque = m.no_marque AND sim.no_si_site = {api.Configuration.NoSite})                                        
                                        WHERE
                                            m.no_marque IN {api.GetPublishedSQL("m.no_marque")}
                                        ",
            new string[] {
                "m",
                "sim",
                "sim.no_sequencephoto"
            })
        { 
        }

        protected override bool BuildData(ContexteMetier ctx, XmlWriter xmlOutput, Dictionary<string, int> indexes, object[] data)
        {
            xmlOutput.WriteStartElement("manufacturer");
            xmlOutput.WriteAttributeString("ref", _API.TTPGenericLabel(data[indexes["ref"]]));
            xmlOutput.WriteElementString("description", GetString(data[indexes["description"]]));
            // Writes the photo numbers that the base query builds from the sequence as a
            // comma-separated list, and then queues the same numbers for upload.
            xmlOutput.WriteElementString("photos", GetString(data[indexes["photos"]]));
            xmlOutput.WriteEndElement();

            EnqueuePhotos(GetString(data[indexes["photos"]]));

            return true;
        }
    }
}
