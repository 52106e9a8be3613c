/*
 * Holds a boolean field of a shop web-service object. Reading treats any node text other than "0"
 * or empty as true; writing emits "1" or "0"; the hash is a single byte holding the same value.
 */
using System.Xml;
using sydaZo.PrestaShop.Objects;
namespace sydaZo.PrestaShop.Types
{
    public class PrestaShopBool : PrestaShopBaseType
    {
        public bool Value;

        public PrestaShopBool() : base() { }

        protected override void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode)
        {
            // Only "0" and empty text read as false, so "1", "true" and even "false" all read as
            // true.
            this.Value = readingNode.InnerText != "0" && readingNode.InnerText != "" && readingNode.InnerText != null;
        }

        protected override void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter)
        {
            xmlWriter.WriteValue(this.Value ? "1" : "0");
        }

        public override HashSized ComputeHash()
        {
            var r = new HashSized();
            r.Hash = new[] { (byte)(this.Value ? 1 : 0) };
            r.Length = r.Hash.Length;
            return r;
        }

        public override string ToString()
        {
            return (this.Value).ToString();
        }
    }
}
