namespace sydaZo.Parametrages
{
    /// <summary>
    /// Settings of one e-commerce site of type PrestaShop (a row of si_site).
    /// </summary>
    public class PrestaShopWebSiteConfiguration
    {
        public long NoSite;
        /// <summary>
        /// The store whose prices and articles are published.
        /// </summary>
        public long NoMagasinRef;
        /// <summary>
        /// Country of the reference store, for its taxes.
        /// </summary>
        public long NoPaysMagRef;
        /// <summary>
        /// The stores whose stock is published, as warehouses.
        /// </summary>
        public long[] NosMagasinStock = new long[0];
        public PrestaShopSpecificConfiguration _SpecificConfig = new PrestaShopSpecificConfiguration();
    }
}
