using LoadResources;

namespace sydaZo.PrestaShop.LinkApi
{
    /// <summary>
    /// Représente une erreur du côté distant
    /// </summary>
    public class LinkApiException : LException
    {
        public readonly LinkApiError Error;

        public LinkApiException(LinkApiError err)
            : base(string.Format("erreur lors du traitement sur le serveur: {0}", err.msg))
        {
            Error = err;
        }
    }
}
