/*
 * Install state and version of the remote link module; api_version parses the version text once
 * and keeps it.
 */
using System;

namespace sydaZo.PrestaShop.LinkApi
{
    public class LinkApiVersion
    {
        public bool api_installed;
        public bool api_enabled;
        public string version;
        public int max_upload;

        private Version _api_version;
        public Version api_version
        {
            get
            {
                // Parsed on first read only; stays null while version is null.
                if (_api_version == null && version != null)
                    _api_version = new Version(version);
                return _api_version;
            }
        }
    }
}
