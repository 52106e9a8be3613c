using System;

namespace LienSGBDM
{
    /// <summary>
    /// The program's connection to its database server: where the server is, the version it
    /// runs and the version the program needs.
    /// </summary>
    public class ListeConnexions
    {
        internal ListeConnexions(Version versionActuelle, Version versionAAvoir, Uri dbURL)
        {
            Version_Actuelle = versionActuelle;
            Version_A_Avoir = versionAAvoir;
            DbURL = dbURL;
        }

        /// <summary>
        /// The version the database server runs, as it tells it (PostgreSQL 15.4: 15.4).
        /// </summary>
        public Version Version_Actuelle { get; }

        /// <summary>
        /// The version of the database server the program needs (setting DbVersionRequired).
        /// </summary>
        public Version Version_A_Avoir { get; }

        /// <summary>
        /// The address of the database server: postgresql://host:port/database.
        /// </summary>
        public Uri DbURL { get; }
    }
}
