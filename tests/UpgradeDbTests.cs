/*
 * Drives the database upgrade dialog end to end. Load makes the connection layer see a chosen
 * required version and host, and Show opens the real form modally while a timer closes message
 * boxes and clicks one button. The tests check the dialog's text, its refusals and whether the
 * upgrade program was started, judged only by the log file named in UPGRADE_DB_LOG. SGBDM's
 * connection list is static, so each test reloads it before opening the form. The last test checks
 * which host names VNWNetworks.IsLocalMachine takes as this machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using LienSGBDM;
using NetworkLayer.Comm;
using Polaris.Utilitaires;
using VegaControl.Templates;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The database server's upgrade dialog, the real form on the display of DISPLAY (Xvfb), on
    /// the server of the environment; OK starts the stand-in upgrade_db.exe copied beside the tests,
    /// whatever the current folder.
    /// </summary>
    public class UpgradeDbTests
    {
        /// <summary>
        /// The upgrade program writes here when UPGRADE_DB_LOG points to this path; the file's
        /// presence is how the tests tell that it ran.
        /// </summary>
        private static readonly string _Log = Path.Combine(Path.GetTempPath(), "backend-upgrade_db-tests.log");

        /// <summary>
        /// Loads the connection with the version needed made from the server's (major, minor);
        /// a host given names another server while the pool still reaches the local one.
        /// </summary>
        private static Version Load(Func<Version, string> required, string host = null)
        {
            var ctx = TestSite.Context(new StringWriter());
            // A first load with "1.0" reads the server's actual version, which the required
            // function then works from.
            ctx.Config.DbVersionRequired = "1.0";
            SGBDM.Load(ctx);
            ctx.Config.DbVersionRequired = required(SGBDM.ListeConnexions.Version_Actuelle);
            // Only DbHost changes; when host is null the configured host is kept.
            ctx.Config.DbHost = host ?? ctx.Config.DbHost;
            // The dialog sees this second load, through the static connection list.
            SGBDM.Load(ctx);
            return SGBDM.ListeConnexions.Version_Actuelle;
        }

        /// <summary>
        /// Shows the dialog; a timer closes each message box (its caption is returned) and, once
        /// the dialog is shown, clicks its button of that template.
        /// </summary>
        private static List<string> Show(VButtonTemplateType click)
        {
            var boxes = new List<string>();
            using (var form = new Upgrade_db())
            using (var timer = new System.Windows.Forms.Timer { Interval = 300 })
            {
                // A Forms timer ticks on the UI thread inside ShowDialog's message loop, so it can
                // close boxes and click while the dialog is modal.
                timer.Tick += (s, e) =>
                {
                    // Any other modal form counts as a message box; it is closed first, and the
                    // click waits for a tick with no box open.
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Modal);
                    if (box != null)
                    {
                        boxes.Add(box.Text);
                        box.Close();
                    }
                    else if (form.Visible)
                    {
                        // Clicks the only button of the wanted template; Single throws if there is
                        // none or more than one.
                        form.Controls.OfType<VButtonTemplate>().Single(b => b.ButtonTemplate == click).PerformClick();
                    }
                };
                timer.Start();
                form.ShowDialog();
                // The form is hidden once ShowDialog returns, whether a box or the click closed
                // it.
                Assert.False(form.Visible);
            }
            return boxes;
        }

        [Fact]
        public void TextsFollowTheStepOfVersion()
        {
            // Requiring the next major version, e.g. "4" for server 3.2, gives the long-upgrade
            // text from 3.2 to 4.0.
            var server = Load(v => (v.Major + 1).ToString());
            using (var form = new Upgrade_db())
            {
                var text = form.Controls.OfType<VExplainations>().Single().Text;
                Assert.Contains("de la version " + server + " à la version " + (server.Major + 1) + ".0.", text);
                Assert.Contains("peut durer plusieurs heures", text);
                Assert.EndsWith("Êtes-vous certain de vouloir lancer cette opération maintenant ?", text);
            }
            // A higher minor only, e.g. "3.3" for 3.2, gives the short text.
            Load(v => v.Major + "." + (v.Minor + 1));
            using (var form = new Upgrade_db())
                Assert.Contains("ne devrait durer que quelques minutes", form.Controls.OfType<VExplainations>().Single().Text);
        }

        [Fact]
        public void OpeningClosesWhenUpToDateOrWhenTheServerIsElsewhere()
        {
            // With the required version equal to the server's, the dialog reports it is up to date
            // and closes.
            Load(v => v.ToString());
            Assert.Equal(new[] { "Version à jour" }, Show(VButtonTemplateType.OK));
            // A higher version on another host, while the pool still reaches the local server,
            // makes the dialog report that the upgrade is impossible.
            Load(v => (v.Major + 1).ToString(), "192.0.2.10");
            Assert.Equal("192.0.2.10", SGBDM.ListeConnexions.DbURL.Host);
            Assert.Equal(new[] { "Mise à jour impossible" }, Show(VButtonTemplateType.OK));
            // No log file, so neither case started the upgrade.
            Assert.False(File.Exists(_Log));
        }

        [Fact]
        public void OkStartsTheUpgradeAndCancelDoesNot()
        {
            File.Delete(_Log);
            Environment.SetEnvironmentVariable("UPGRADE_DB_LOG", _Log);
            var folder = Directory.GetCurrentDirectory();
            // The current folder is moved away, so the program must be found beside the tests; the
            // finally restores the folder.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            try
            {
                Load(v => (v.Major + 1).ToString());
                Assert.Empty(Show(VButtonTemplateType.Cancel));
                // Gives a program that Cancel might have started time to write its log.
                Thread.Sleep(2000);
                Assert.False(File.Exists(_Log));
                Assert.Empty(Show(VButtonTemplateType.OK));
                // Polls up to 100 × 200 ms = 20 s for the log of the program that OK started.
                for (int i = 0; i < 100 && !File.Exists(_Log); i++)
                    Thread.Sleep(200);
                // The program is started with no arguments.
                Assert.Contains("upgrade_db started, arguments: []", File.ReadAllText(_Log));
            }
            finally
            {
                Directory.SetCurrentDirectory(folder);
                File.Delete(_Log);
            }
        }

        [Fact]
        public void IsLocalMachineKnowsThisMachine()
        {
            // At most one non-loopback unicast address of this machine; none if it has none.
            var own = NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address.ToString()).Where(a => !IPAddress.IsLoopback(IPAddress.Parse(a))).Take(1);
            // Loopback addresses, IPv6 in brackets, and this machine's own names must all count as
            // local.
            foreach (var host in new[] { "localhost", "127.0.0.1", "127.0.1.1", "[::1]", Environment.MachineName, Dns.GetHostName() }.Concat(own))
                Assert.True(VNWNetworks.IsLocalMachine(host), host);
            // Foreign addresses, a name under .invalid that cannot resolve, and the empty string
            // must not count as local.
            foreach (var host in new[] { "192.0.2.10", "[2001:db8::1]", "hote-inconnu.invalid", "" })
                Assert.False(VNWNetworks.IsLocalMachine(host), host);
        }
    }
}
