using System;
using System.IO;
using System.Xml.Serialization;
using Npgsql;
using RepClient.Utilitaires;
using RepGestionSQL;
using TemplateObjet.ParamsControl;

namespace RepGestionBase
{
    /// <summary>
    /// Settings of the service (Backend/backend.xml): its database, its zone folder, its store, its
    /// replicator number and query port, the latest version known, the mail gateway, the proxy of
    /// its FTP transfers and the address of the SMS gateway. The
    /// database settings default to PGHOST, PGPORT, PGDATABASE, PGUSER and PGPASSWORD, else
    /// 127.0.0.1, 5432 and backend.
    /// </summary>
    [XmlRoot("backend")]
    public class RepConfig
    {
        public string DbHost { get; set; } = Environment.GetEnvironmentVariable("PGHOST") ?? "127.0.0.1";
        public int DbPort { get; set; } = int.Parse(Environment.GetEnvironmentVariable("PGPORT") ?? "5432");
        public string DbName { get; set; } = Environment.GetEnvironmentVariable("PGDATABASE") ?? "backend";
        public string DbUser { get; set; } = Environment.GetEnvironmentVariable("PGUSER") ?? "backend";
        public string DbPassword { get; set; } = Environment.GetEnvironmentVariable("PGPASSWORD") ?? "backend";

        /// <summary>
        /// The version of the database server the program needs ("15.4", or "16" for 16.0); an
        /// older server is to be upgraded.
        /// </summary>
        public string DbVersionRequired { get; set; } = "15.0";

        /// <summary>
        /// The service's data folder: spooled files, its log.
        /// </summary>
        public string ZonePath { get; set; } = Path.Combine(Path.GetTempPath(), "backend-zone");

        /// <summary>
        /// The store this back end works for.
        /// </summary>
        public long NoMagasin { get; set; }

        /// <summary>
        /// The replicator this service is; it runs the scheduled tasks of this replicator and
        /// those of none.
        /// </summary>
        public long NoReplicateur { get; set; }

        /// <summary>
        /// Port the service answers queries on, on 127.0.0.1; 0 for none.
        /// </summary>
        public int QueryPort { get; set; }

        /// <summary>
        /// The latest version of the program known to be published; empty when none is known.
        /// </summary>
        public string LatestVersion { get; set; } = "";

        /// <summary>
        /// How the program behaves on this site: the users' settings.
        /// </summary>
        public LocalComportement LocalComportement { get; set; } = new LocalComportement();

        public RepRemoteConfig RemoteConfiguration { get; set; } = new RepRemoteConfig();

        /// <summary>
        /// Address of the proxy FTP transfers go through; empty for none.
        /// </summary>
        public string Proxy { get; set; } = "";

        /// <summary>
        /// Address the SMS are posted to.
        /// </summary>
        public string SmsGateway { get; set; } = "";

        public static RepConfig Load(string path)
        {
            using (var reader = File.OpenText(path))
                return (RepConfig)new XmlSerializer(typeof(RepConfig)).Deserialize(reader);
        }

        public SQLPool CreatePool()
        {
            var builder = new NpgsqlConnectionStringBuilder { Host = DbHost, Port = DbPort, Database = DbName, Username = DbUser, Password = DbPassword };
            return new SQLPool(builder.ConnectionString);
        }
    }
}
