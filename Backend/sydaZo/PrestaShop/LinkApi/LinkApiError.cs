/*
 * An error from the remote side; LinkApiException reports its msg.
 */
namespace sydaZo.PrestaShop.LinkApi
{
    public class LinkApiError
    {
        public int error;
        public string msg;
        public bool temporary;
    }
}
