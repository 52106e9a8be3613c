using System.Xml;

namespace sydaZo.PrestaShop.Objects
{
    /// <summary>
    /// A typed value of a webservice resource: it loads from the resource's XML node, writes
    /// itself into the XML sent back, and hashes its content.
    /// </summary>
    public abstract class PrestaShopBaseType
    {
        protected PrestaShopBaseType()
        {
        }

        public void LoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode)
        {
            OnLoadFrom(webService, propAttribute, readingNode);
        }

        public void WriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter)
        {
            OnWriteTo(webService, propAttribute, xmlWriter);
        }

        protected abstract void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode);

        protected abstract void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter);

        public abstract HashSized ComputeHash();
    }
}
