using System;
using System.Data;
using System.Globalization;
using RepGestionBase;

namespace LienSGBDM
{
    /// <summary>
    /// The link to the database server (SGBD) the program works on.
    /// </summary>
    public static class SGBDM
    {
        /// <summary>
        /// The connection the program works on, as Load found it; null before Load.
        /// </summary>
        public static ListeConnexions ListeConnexions { get; private set; }

        /// <summary>
        /// Reads the version of the server the context's pool reaches; the address is that of the
        /// context's settings (DbHost, DbPort, DbName), the version needed its DbVersionRequired
        /// ("16" reads as 16.0).
        /// </summary>
        public static void Load(ContexteMetier ctx)
        {
            var required = ctx.Config.DbVersionRequired.Trim();
            var versionAAvoir = Version.Parse(required.Contains(".") ? required : required + ".0");
            var dbURL = new UriBuilder("postgresql", ctx.Config.DbHost, ctx.Config.DbPort, ctx.Config.DbName).Uri;
            ListeConnexions = new ListeConnexions(ReadServerVersion(ctx), versionAAvoir, dbURL);
        }

        /// <summary>
        /// The server's version from its server_version_num: 150004 is 15.4, 90624 (before 10) 9.6.24.
        /// </summary>
        private static Version ReadServerVersion(ContexteMetier ctx)
        {
            var connection = ctx.Pool.GetConnection(ctx.ProgressTraitment);
            try
            {
                using (IDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SHOW server_version_num";
                    int number = int.Parse(Convert.ToString(command.ExecuteScalar()), CultureInfo.InvariantCulture);
                    if (number >= 100000)
                    {
                        return new Version(number / 10000, number % 10000);
                    }
                    return new Version(number / 10000, number / 100 % 100, number % 100);
                }
            }
            finally
            {
                ctx.Pool.Delock(connection);
            }
        }
    }
}
