using System;
using System.IO;
using System.Linq;
using Backend;
using NetworkLayer.Utilitaires;
using norroZo.Utilitaire;
using RepCommon.Constantes;
using RepDaemon.TachesCron;
using RepGestionBase;
using RepGestionBase.Utilitaire.TacheCron;
using TemplateObjet;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Scheduled tasks run by the service: the scheduler and the licence check, the launch query,
    /// the result files.
    /// </summary>
    public class CronTacheTests : MessagingTestBase
    {
        private DisposableContexteReplicateur Service(string noProfil = "1")
        {
            return DisposableContexteReplicateur.Init(new ProgressTraitment(_Daemon.Logs), _Daemon, noProfil);
        }

        private string Save(ContexteMetier ctx, string entry, string schedule, string report = "alice@example.test")
        {
            var task = CronTache.CreateFromOperation(entry);
            task.SetDateString(schedule);
            task.Libelle = "Tâche " + _Mark;
            task.NoProfil = "1";
            task.SendReportTo = report;
            ctx.SendToReplicateur(task.InstructionSave(), RepPriorities.Asap, JobTypes.Object);
            return TestSite.Scalar("SELECT MAX(no_crontab) FROM crontab").ToString();
        }

        [Fact]
        public void TheSchedulerRunsADueTaskWhichTheLicenceRefusesAndReportsIt()
        {
            var no = Save(_Client, "RepDaemon|RepDaemon.TachesCron.PurgeTempFiles", "* * * * * *");
            Save(_Client, "RepDaemon|RepDaemon.TachesCron.SearchUpdate", "0 6 * * * 1");
            TestSite.Sql("UPDATE crontab SET lastexecution = @p0", StringSQL(DateTime.Now.AddMinutes(-3)));

            new CronScheduler(_Daemon).RunDueTasks();

            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(*) FROM crontab WHERE lastexecution_we IS NULL AND nextexecution > @p0 AND lastexecution >= @p1", StringSQL(DateTime.Now), StringSQL(DateTime.Now.AddMinutes(-1))));
            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(*) FROM crontab WHERE lastexecution < @p0", StringSQL(DateTime.Now.AddMinutes(-2))));
            Round();
            var report = Assert.Single(Directory.GetFiles("/tmp/backend-mail/new").Select(f => MimeKit.MimeMessage.Load(f)), m => m.Subject == "Tâche «tâche " + _Mark + "» finie !");
            Assert.Contains("licence", report.HtmlBody);
            Assert.Equal("alice@example.test", report.From.Mailboxes.Single().Address);
        }

        private static string StringSQL(DateTime date)
        {
            return RepCommon.StringSQL.FormatSQLUDateTime(date);
        }

        [Fact]
        public void TheLaunchQueryRunsTheTaskForTheAskingProfileWhichGetsItsReport()
        {
            _Config.QueryPort = 18098;
            new CronScheduler(_Daemon);
            _Daemon.Listen();
            try
            {
                var query = new CronTacheLaunchArgs("Purge " + _Mark, "RepDaemon", typeof(PurgeTempFiles), CronTabOptions.SendOnlyWhenError, "") { SendReportTo = "alice@example.test" }.GetQuery();
                query.NoProfil = "1";
                Assert.Contains("licence", query.Send("127.0.0.1", 18098));
            }
            finally
            {
                _Daemon.Stop();
            }
            Round();
            var report = Assert.Single(Directory.GetFiles("/tmp/backend-mail/new").Select(f => MimeKit.MimeMessage.Load(f)), m => m.Subject.Contains(_Mark));
            Assert.Equal("alice@example.test", report.From.Mailboxes.Single().Address);
            Assert.Equal(0, TestSite.Scalar("SELECT COUNT(*) FROM rep_queued_work WHERE xml LIKE @p0", "%Purge " + _Mark + "%"));
        }

        private string[] Results(params string[] names)
        {
            var folder = Directory.CreateDirectory(Path.Combine(_Folder, "resultats")).FullName;
            return names.Select(n => { var path = Path.Combine(folder, Guid.NewGuid().ToString("N")); File.WriteAllText(path, n + _Mark); return path; }).ToArray();
        }

        private void SendFiles(string url, string recipients, bool zip, bool tmpCsv = false, string[] files = null, string[] names = null)
        {
            var task = new CronTache() { TmpCSV = tmpCsv };
            int progress = 0;
            task.UploadProgress += (t, args) => progress = Math.Max(progress, args.PercentProgress);
            using (var ctx = Service())
                task.SendFiles(ctx, VNWURL.FromString(url), recipients, "", recipients, "Résultats " + _Mark, "<p>résultats</p>", files ?? Results("export.csv", "bilan.txt"), names ?? new[] { "export.csv", "bilan.txt" }, true, zip);
            if (url.Contains("ftp"))
                Assert.Equal(50, progress);
        }

        [Fact]
        public void ResultFilesGoZippedToAFolder()
        {
            SendFiles("file://" + _Folder, "", true);
            Assert.Equal(new[] { "bilan.zip", "export.zip" }, Directory.GetFiles(_Folder).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Empty(Directory.GetFiles(Path.Combine(_Folder, "resultats")));

            // A result already under its final name, and two names alike up to their first dot.
            var files = Results("2026", "2025");
            File.Move(files[0], files[0] = Path.Combine(_Folder, "resultats", "ventes.2026.csv"));
            SendFiles("file://" + _Folder, "", true, false, files, new[] { "ventes.2026.csv", "ventes.2025.csv" });
            Assert.Equal(new[] { "bilan.zip", "export.zip", "ventes.2025.zip", "ventes.2026.zip" }, Directory.GetFiles(_Folder).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void ResultFilesGoToAnFtpServerUnderATemporaryNameFirst()
        {
            Directory.CreateDirectory("/tmp/backend-ftp/" + _Mark);
            SendFiles("pftp://127.0.0.1:2121/" + _Mark + "/", "", false, true);
            Assert.Equal(new[] { "bilan.txt", "export.csv" }, Directory.GetFiles("/tmp/backend-ftp/" + _Mark).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void ResultFilesGoOverSftp()
        {
            SendFiles("sftp://backendsftp:backend@127.0.0.1:2222/tmp/", "", true);
            Assert.True(File.Exists("/tmp/export.zip"));
            File.Delete("/tmp/export.zip");
            File.Delete("/tmp/bilan.zip");
        }

        [Fact]
        public void ResultFilesGoAsAnInternalMessageOrAMail()
        {
            SendFiles("imsg://profils", "1;2", false);
            Assert.Equal(4, TestSite.Scalar("SELECT COUNT(*) FROM imessage AS m JOIN imessage_profil USING (no_imessage) JOIN piece_jointe_imessage USING (no_imessage) WHERE m.sujet = @p0", "Résultats " + _Mark));

            var files = Results("export.csv", "bilan.txt");
            files[1] = "";
            SendFiles("email://robot", "alice@example.test;bruno@example.test", true, false, files);
            Round();
            var mail = Assert.Single(Mails());
            Assert.Contains("filename=export.zip", mail);
            Assert.DoesNotContain("bilan", mail);
        }
    }
}
