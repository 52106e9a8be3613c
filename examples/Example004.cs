using System;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using LienSGBDM;
using Polaris.Utilitaires;
using RepGestionBase;

namespace Examples
{
    /// <summary>
    /// The database server's upgrade, as the desktop program offers it: its main window open, the
    /// dialog shown over it for the version needed given on the command line. OK starts
    /// upgrade_db.exe from the program's folder.
    /// </summary>
    public static class Example004
    {
        private const string Usage = "usage: Examples.exe 004 <version needed, e.g. 16 or 15.4>";

        public static int Run(ContexteMetier ctx, string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            ctx.Config.DbVersionRequired = args[0];
            SGBDM.Load(ctx);
            Console.WriteLine("serveur {0} : version {1}, version requise {2}", SGBDM.ListeConnexions.DbURL, SGBDM.ListeConnexions.Version_Actuelle, SGBDM.ListeConnexions.Version_A_Avoir);

            using (var main = new Form { Text = "Fenêtre principale", ClientSize = new Size(640, 400), StartPosition = FormStartPosition.CenterScreen })
            {
                WindowsManager.Manager.MainWindow = main;
                main.Show();
                using (var dialog = new Upgrade_db())
                {
                    dialog.StartPosition = FormStartPosition.CenterParent;
                    dialog.ShowDialog(main);
                }
                Console.WriteLine("fenêtre de mise à jour fermée");
            }
            return 0;
        }
    }
}
