using System;
using System.Text.RegularExpressions;

namespace NetworkLayer.Utilitaires
{
    /// <summary>
    /// An address of the form protocol://user:password@host:port/path.
    /// </summary>
    public class VNWURL
    {
        private static readonly Regex _Format = new Regex(@"^(?<protocol>[A-Za-z][A-Za-z0-9+.-]*)://(?:(?<user>[^:@/]*)(?::(?<password>[^@/]*))?@)?(?<host>[^:/]*)(?::(?<port>\d+))?(?<path>/.*)?$");

        public string Protocol { get; private set; }
        public string User { get; private set; }
        public string Password { get; private set; }
        public string Host { get; private set; }
        public int Port { get; private set; }

        /// <summary>
        /// The path, from its first '/'.
        /// </summary>
        public string Path { get; private set; }

        public static VNWURL FromString(string url)
        {
            var match = _Format.Match(url);
            if (!match.Success)
                throw new FormatException(LoadResources.LoadPack.StringFormat("Adresse invalide : {0}", url));
            return new VNWURL()
            {
                Protocol = match.Groups["protocol"].Value.ToLower(),
                User = Uri.UnescapeDataString(match.Groups["user"].Value),
                Password = Uri.UnescapeDataString(match.Groups["password"].Value),
                Host = match.Groups["host"].Value,
                Port = match.Groups["port"].Success ? int.Parse(match.Groups["port"].Value) : 0,
                Path = match.Groups["path"].Success ? match.Groups["path"].Value : "/"
            };
        }

        /// <summary>
        /// The address with its password hidden, for the logs.
        /// </summary>
        public string ToSecureString()
        {
            var user = User == "" ? "" : User + (Password == "" ? "" : ":****") + "@";
            return string.Format("{0}://{1}{2}{3}{4}", Protocol, user, Host, Port > 0 ? ":" + Port : "", Path);
        }
    }
}
