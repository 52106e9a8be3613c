/*
 * Wraps a text field of a shop web-service object. The node's inner text is stored exactly as
 * read, written back inside a CDATA block, and hashed through HashSized.FromString.
 */
using System.Xml;
using sydaZo.PrestaShop.Objects;
namespace sydaZo.PrestaShop.Types
{
    public class PrestaShopString : PrestaShopBaseType
    {
        public string Value;

        public bool IsEmpty
        {
            get
            {
                return this.Value == null || this.Value == "";
            }
        }

        public bool IsZero
        {
            get
            {
                // Unlike IsEmpty, the literal "0" counts here, but " " and "00" do not.
                return this.Value == null || this.Value == "" || this.Value == "0";
            }
        }

        public PrestaShopString() : base() { }

        public PrestaShopString(string valeur) : base()
        {
            this.Value = valeur;
        }

        protected override void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode)
        {
            // No trimming or decoding is applied, so surrounding whitespace in the node is kept in
            // Value.
            Value = readingNode.InnerText;
        }

        protected override void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter)
        {
            xmlWriter.WriteCData(Value);
        }

        public override HashSized ComputeHash()
        {
            return HashSized.FromString(this.Value);
        }

        public override string ToString()
        {
            return this.Value;
        }
    }
}
