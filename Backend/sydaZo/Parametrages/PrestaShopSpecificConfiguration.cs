using sydaZo.PrestaShop;

namespace sydaZo.Parametrages
{
    /// <summary>
    /// The part of a site's settings that is proper to a PrestaShop shop.
    /// </summary>
    public class PrestaShopSpecificConfiguration
    {
        /// <summary>
        /// Address of the shop, optionally ending in "/" or "/api".
        /// </summary>
        public string URL = "";
        /// <summary>
        /// Password of the link module's user "linkapi".
        /// </summary>
        public string APIKey = "";
        /// <summary>
        /// One entry per variant level, four in all.
        /// </summary>
        public PrestaShopNiveauDetail[] ParametrageNiveaux = new PrestaShopNiveauDetail[4];
        public PrestaShopSyncOptions Options;
    }
}
