/*
 * Wraps a date field of a shop web-service object, using 1 January 1800 as the empty marker that
 * both IsEmpty and IsZero test. Loading parses the node text with the invariant culture. Writing
 * emits only yyyy-MM-dd inside CDATA, so any time of day is not written. The hash is the eight
 * bytes of the tick count.
 */
using System;
using System.Xml;
using sydaZo.PrestaShop.Objects;
using System.Globalization;
namespace sydaZo.PrestaShop.Types
{
    public class PrestaShopDate : PrestaShopBaseType
    {
        public DateTime Value = new DateTime(1800, 1, 1);

        public PrestaShopDate() : base() { }

        public bool IsEmpty
        {
            get
            {
                // Any date in year 1800 counts as empty, not only the 1 January marker.
                return this.Value.Year == 1800;
            }
        }

        public bool IsZero
        {
            get
            {
                return this.IsEmpty;
            }
        }

        protected override void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode)
        {
            // A date that does not parse, such as the shop's "0000-00-00", is the 1800 marker.
            if (!DateTime.TryParse(readingNode.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.None, out Value))
                Value = new DateTime(1800, 1, 1);
        }

        protected override void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter)
        {
            xmlWriter.WriteCData(Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        public override HashSized ComputeHash()
        {
            var r = new HashSized();
            r.Hash = BitConverter.GetBytes(Value.Ticks);
            r.Length = r.Hash.Length;
            return r;
        }

        public override string ToString()
        {
            return this.Value.ToShortDateString();
        }
    }
}
