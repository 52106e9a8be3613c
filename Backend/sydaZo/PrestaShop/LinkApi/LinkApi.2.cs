using LoadResources;
using System;

namespace sydaZo.PrestaShop.LinkApi
{
    /// <summary>
    /// Error body returned by the remote side. temporary marks an error that can be retried.
    /// </summary>
    public class LinkApiError
    {
        public int error;
        public string msg;
        public bool temporary;
    }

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

    public class LinkApiVersion
    {
        public bool api_installed;
        public bool api_enabled;
        public string version;
        public int max_upload;

        private Version _api_version;
        /// <summary>
        /// Parsed lazily from version and cached. It stays null while version is null, and a
        /// malformed string throws from the Version constructor.
        /// </summary>
        public Version api_version
        {
            get
            {
                if (_api_version == null && version != null)
                    _api_version = new Version(version);
                return _api_version;
            }
        }
    }

    /// <summary>
    /// Progress counters reported by the remote side.
    /// </summary>
    public class LinkApiProgress
    {
        public int done;
        public int todo;
        public int err;
    }
}
