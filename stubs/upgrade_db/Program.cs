// Stand-in for upgrade_db.exe, the program that upgrades the site's database server, which the
// upgrade dialog (004, Backend/Polaris/Utilitaires/Upgrade_db.cs) starts from the program's folder. The real
// program can't be had here. This one upgrades nothing: it appends one line saying it was started,
// with its arguments and its folder, to the file named by UPGRADE_DB_LOG
// (default /tmp/backend-upgrade_db.log), prints it, and exits.
using System;
using System.IO;

namespace UpgradeDbStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var log = Environment.GetEnvironmentVariable("UPGRADE_DB_LOG") ?? "/tmp/backend-upgrade_db.log";
            var line = string.Format("{0:yyyy-MM-ddTHH:mm:ss} upgrade_db started, arguments: [{1}], folder: {2}", DateTime.Now, string.Join(" ", args), Directory.GetCurrentDirectory());
            File.AppendAllText(log, line + Environment.NewLine);
            Console.WriteLine(line);
            return 0;
        }
    }
}
