namespace sydaZo.PrestaShop.LinkApi
{
    /// <summary>
    /// réponse de la DDL indiquant quelle photo a été recue
    /// </summary>
    public class LinkApiPhotosResponse
    {
        /// <summary>
        /// Identifies the photo on this side, and etag gives the version the shop received.
        /// </summary>
        public long id_polaris;
        public string etag;
        public LinkApiPhotosResponse()
        {
        }
    }
}
