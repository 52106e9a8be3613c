using System;
using System.IO;
using System.Linq;
using System.Reflection;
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
    /// Scheduled tasks run by the service: the scheduler, the service's own tasks (their bodies
    /// behind the licence check), the launch query, the result files, the SOAP import.
    /// </summary>
    public class CronTacheTests : MessagingTestBase
    {
        private DisposableContexteReplicateur Service(string noProfil = "1")
        {
            return DisposableContexteReplicateur.Init(new ProgressTraitment(_Daemon.Logs), _Daemon, noProfil);
        }

        /// <summary>
        /// What the task does once allowed to run.
        /// </summary>
        private CronTache.CronTacheRunOutArgs Body(CronTache task)
        {
            var result = new CronTache.CronTacheRunOutArgs();
            using (var ctx = Service())
                typeof(CronTache).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(task, new object[] { ctx, result });
            return result;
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
        public void PurgeTempFilesEmptiesTheServicesTemporaryFolder()
        {
            var tmp = Directory.CreateDirectory(Path.Combine(_Config.ZonePath, "tmp"));
            File.WriteAllText(Path.Combine(tmp.FullName, "a.tmp"), "a");
            tmp.CreateSubdirectory("b").CreateSubdirectory("c");
            var result = Body(new PurgeTempFiles());
            Assert.Empty(tmp.GetFileSystemInfos());
            Assert.StartsWith("2 éléments supprimés", result.Message);
        }

        [Theory]
        [InlineData("", "Aucune version publiée n'est connue")]
        [InlineData("99.0", "La version 99.0 est disponible")]
        [InlineData("0.1", "Le programme est à jour")]
        public void SearchUpdateTellsWhetherANewerVersionIsPublished(string latest, string message)
        {
            _Config.LatestVersion = latest;
            Assert.StartsWith(message, Body(new SearchUpdate()).Message);
        }

        [Fact]
        public void RepostOperationsPutsFailedWorksBackInTheQueue()
        {
            TestSite.Sql("INSERT INTO rep_queued_work (xml, due, enqueued, failed) VALUES ('<x/>', '2000-01-01', TRUE, TRUE), ('<y/>', '2000-01-01', TRUE, FALSE)");
            Assert.Equal("1 opérations remises en exploitation", Body(new RepostOperations()).Message);
            Assert.Equal(0, TestSite.Scalar("SELECT COUNT(*) FROM rep_queued_work WHERE failed"));
        }

        [Fact]
        public void BDDMaintenanceCleansTheDatabaseStepByStep()
        {
            Assert.Equal("Base nettoyée et statistiques à jour", Body(new BDDMaintenance()).Message);
            Assert.True(TestSite.Scalar("SELECT COUNT(*) FROM pg_stat_user_tables WHERE relname = 'crontab' AND last_vacuum > now() - interval '1 minute' AND last_analyze > now() - interval '1 minute'") == 1);
        }

        [Fact]
        public void TheLaunchQueryRunsTheTaskWithItsSettings()
        {
            _Config.QueryPort = 18098;
            new CronScheduler(_Daemon);
            _Daemon.Listen();
            try
            {
                var answer = new CronTacheLaunchArgs("Purge " + _Mark, "RepDaemon", typeof(PurgeTempFiles), CronTabOptions.SendOnlyWhenError, "") { SendReportTo = "alice@example.test" }.GetQuery().Send("127.0.0.1", 18098);
                Assert.Contains("licence", answer);
            }
            finally
            {
                _Daemon.Stop();
            }
            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(*) FROM rep_queued_work WHERE xml LIKE @p0", "%Purge " + _Mark + "%"));
        }

        private string[] Results(params string[] names)
        {
            var folder = Directory.CreateDirectory(Path.Combine(_Folder, "resultats")).FullName;
            return names.Select(n => { var path = Path.Combine(folder, Guid.NewGuid().ToString("N")); File.WriteAllText(path, n + _Mark); return path; }).ToArray();
        }

        private void SendFiles(string url, string recipients, bool zip, bool tmpCsv = false)
        {
            var task = new CronTache() { TmpCSV = tmpCsv };
            int progress = 0;
            task.UploadProgress += (t, args) => progress = Math.Max(progress, args.PercentProgress);
            using (var ctx = Service())
                task.SendFiles(ctx, VNWURL.FromString(url), recipients, "", recipients, "Résultats " + _Mark, "<p>résultats</p>", Results("export.csv", "bilan.txt"), new[] { "export.csv", "bilan.txt" }, true, zip);
            if (url.Contains("ftp"))
                Assert.Equal(50, progress);
        }

        [Fact]
        public void ResultFilesGoZippedToAFolder()
        {
            SendFiles("file://" + _Folder, "", true);
            Assert.Equal(new[] { "bilan.zip", "export.zip" }, Directory.GetFiles(_Folder).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Empty(Directory.GetFiles(Path.Combine(_Folder, "resultats")));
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

            SendFiles("email://robot", "alice@example.test;bruno@example.test", true);
            Round();
            var mail = Assert.Single(Mails());
            Assert.Contains("filename=export.zip", mail);
            Assert.Contains("filename=bilan.zip", mail);
        }

        public class Reglages : SerializableXml<Reglages>
        {
            public string Boite = "";
        }

        public class Import : CronTacheImportSOAP<Reglages>
        {
            public readonly System.Collections.Generic.List<string> Recus = new System.Collections.Generic.List<string>();

            protected override VNWURL GetImportConfiguration()
            {
                return VNWURL.FromString(_Configuration.Boite);
            }

            protected override void ProcessSOAP(ContexteReplicateur ctx, SOAPEnvironment SOAP_Env)
            {
                if (!SOAP_Env.SOAPMessage.Contains("Envelope"))
                    throw new SOAPException("refusé : " + SOAP_Env.MessageSubject);
                Recus.Add(SOAP_Env.ContactName + "|" + SOAP_Env.ContactEmail + "|" + SOAP_Env.SOAPMessage.Trim());
            }

            public CronTacheRunOutArgs Importer(ContexteReplicateur ctx)
            {
                var result = new CronTacheRunOutArgs();
                Run(ctx, result);
                return result;
            }
        }

        [Fact]
        public void TheSoapImportHandsEachMailToTheTaskAndKeepsTheRefusedOne()
        {
            var box = "/tmp/backend-pop3/backend";
            foreach (var file in Directory.GetFiles(box + "/new").Concat(Directory.GetFiles(box + "/cur")))
                File.Delete(file);
            File.WriteAllText(box + "/new/1", "From: \"Boutique\" <boutique@example.test>\r\nSubject: c1\r\n\r\n<Envelope>1</Envelope>\r\n");
            File.WriteAllText(box + "/new/2", "From: client@example.test\r\nSubject: c2\r\n\r\n<Envelope>2</Envelope>\r\n");
            File.WriteAllText(box + "/new/3", "From: x@example.test\r\nSubject: spam\r\n\r\nbonjour\r\n");

            var import = new Import() { Config = new Reglages() { Boite = "pop3://backend:backend@127.0.0.1:1110/" }.ToXml() };
            CronTache.CronTacheRunOutArgs result;
            using (var ctx = Service())
                result = import.Importer(ctx);

            Assert.Equal(new[] { "Boutique|boutique@example.test|<Envelope>1</Envelope>", "client@example.test|client@example.test|<Envelope>2</Envelope>" }, import.Recus);
            Assert.True(result.IsError);
            Assert.Contains("refusé : spam", result.Message);
            Assert.Single(Directory.GetFiles(box + "/new").Concat(Directory.GetFiles(box + "/cur")));
        }
    }
}
