using System;
using System.Globalization;
using System.Linq;
using norroZo.Utilitaire;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using TemplateObjet;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The rules tasks rest on: schedules and their next runs, saving and deleting tasks, what a
    /// run leaves behind, typed configurations.
    /// </summary>
    public class CronTacheRulesTests : MessagingTestBase
    {
        private static CronTache Task(string schedule)
        {
            var task = CronTache.CreateFromOperation("RepDaemon|RepDaemon.TachesCron.PurgeTempFiles");
            task.SetDateString(schedule);
            return task;
        }

        private CronTache[] Load(params string[] nos)
        {
            using (var ctx = DisposableContexteReplicateur.Init(new ProgressTraitment(_Daemon.Logs), _Daemon, null))
                return CronTache.LoadFromNo(ctx.ProgressTraitment, ctx.SqlConnection, nos);
        }

        private static DateTime Date(string text)
        {
            return DateTime.ParseExact(text, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        [Theory]
        [InlineData("0,30 * * * * *", "2026-12-13 10:45", "2026-12-13 11:00")]
        [InlineData("15 6 * * * *", "2026-12-13 10:00", "2026-12-14 06:15")]
        [InlineData("0 0 1 * * *", "2026-01-15 08:00", "2026-02-01 00:00")]
        [InlineData("0 0 1 1 2028 *", "2026-12-13 08:00", "2028-01-01 00:00")]
        [InlineData("0 6 * * * 1", "2026-12-13 08:00", "2026-12-14 06:00")]
        [InlineData("0 0 29 2 * *", "2026-03-01 00:00", "2028-02-29 00:00")]
        [InlineData("0 0 31 2 * *", "2026-03-01 00:00", "2000-01-01 00:00")]
        [InlineData("0 0 1 1 2020 *", "2026-03-01 00:00", "2000-01-01 00:00")]
        public void TheNextRunFollowsTheSchedule(string schedule, string from, string next)
        {
            Assert.Equal(Date(next), Task(schedule).GetNextExecution(Date(from)));
        }

        [Fact]
        public void SchedulesAreReadBackAndKeptInBounds()
        {
            var task = Task("70,5 25 0 13 * 9");
            Assert.Equal("0,5 0 1 1 * 0", task.GetDateString());
            task.SetDateString("0", "6", "*", "1", "3", "2030");
            Assert.Equal("0 6 * 3 2030 1", task.GetDateString());

            Assert.True(Task("30 10 * * * *").NeedExecute(Date("2026-12-13 10:30")));
            Assert.False(Task("30 10 * * * *").NeedExecute(Date("2026-12-13 10:31")));
            Assert.True(Task("30 10 * * * *").NeedExecute(Date("2026-12-13 10:00"), Date("2026-12-13 10:30")));
            Assert.False(Task("30 10 * * * *").NeedExecute(Date("2026-12-13 10:30"), Date("2026-12-14 10:29")));

            var late = Task("* * * * * *");
            Assert.False(late.InLate);
            late.NextExecution = DateTime.Now.AddHours(-2);
            Assert.True(late.InLate);
        }

        [Theory]
        [InlineData(true, 4)]
        [InlineData(false, 3)]
        public void ANewReplicatorGetsItsTasks(bool master, int tasks)
        {
            _Client.SendToReplicateur(CronTache.CreateCronTaskForNewRep("1", "alice@example.test", master), RepPriorities.Asap, JobTypes.Object);
            Assert.Equal(tasks, TestSite.Scalar("SELECT COUNT(*) FROM crontab WHERE no_profil = 1 AND options & 1 = 1"));
            var loaded = Load(Enumerable.Range(1, tasks).Select(n => n.ToString()).ToArray());
            Assert.Equal(tasks, loaded.Length);
        }

        [Fact]
        public void TasksAreSavedUpdatedAndDeleted()
        {
            var task = Task("0 6 * * * 1");
            task.Libelle = "Recherche";
            task.NoProfil = "1";
            _Client.SendToReplicateur(task.InstructionSave(), RepPriorities.Asap, JobTypes.Object);
            _Client.SendToReplicateur(new InstructionInsert("crontab", new[] { new Field("operation", "Inconnu|Tache"), new Field("lastexecution", "2026-12-01 00:00:00") }), RepPriorities.Asap, JobTypes.Object);

            var loaded = Assert.Single(Load("1", "2"));
            Assert.Equal("recherche", loaded.Libelle);
            loaded.SetDateString("0 7 * * * 1");
            _Client.SendToReplicateur(loaded.InstructionSave(), RepPriorities.Asap, JobTypes.Object);
            Assert.Equal("7", TestSite.Scalar("SELECT heures FROM crontab WHERE no_crontab = 1").ToString());

            _Client.SendToReplicateur(CronTache.InstructionDelete("1", "1"), RepPriorities.Asap, JobTypes.Object);
            Assert.Equal(1, TestSite.Scalar("SELECT quarantaine FROM crontab WHERE no_crontab = 1"));
            _Client.SendToReplicateur(loaded.InstructionDelete(), RepPriorities.Asap, JobTypes.Object);
            Assert.Equal(0, TestSite.Scalar("SELECT COUNT(*) FROM crontab WHERE no_crontab = 1"));
        }

        [Theory]
        [InlineData(CronTabOptions.SendOnlyWhenError, "alice@example.test", 1, 1)]
        [InlineData(CronTabOptions.SendOnlyWhenError, "", 0, 1)]
        [InlineData(CronTabOptions.DeleteAfterExecution, "alice@example.test", 1, 0)]
        public void ARunSavesItsDatesReportsItsErrorAndMayDeleteItsTask(CronTabOptions flags, string report, int reports, int rows)
        {
            var task = Task("0 0 31 2 * *");
            task.NoProfil = "1";
            _Client.SendToReplicateur(task.InstructionSave(), RepPriorities.Asap, JobTypes.Object);
            task = Load("1").Single();
            task.Flags = flags;
            task.SendReportTo = report;
            using (var ctx = DisposableContexteReplicateur.Init(new ProgressTraitment(_Daemon.Logs), _Daemon, "1"))
                Assert.Contains("licence", task.Run(ctx, "test"));
            Assert.Equal(reports, TestSite.Scalar("SELECT COUNT(*) FROM rep_queued_work"));
            Assert.Equal(rows, TestSite.Scalar("SELECT COUNT(*) FROM crontab WHERE nextexecution = '2000-01-01 00:00:00' AND lastexecution_we IS NULL"));
        }

        public class Reglages : SerializableXml<Reglages>
        {
            public string Dossier = "";
            public int Jours;
        }

        public class TacheReglee : CronTacheWithArgs<Reglages>
        {
        }

        [Fact]
        public void ATypedConfigurationIsKeptAsXml()
        {
            var task = new TacheReglee() { Config = "" };
            Assert.Equal("", SerializableXml<Reglages>.LoadFromXML(task.Config).Dossier);
            task.Config = new Reglages() { Dossier = "/srv/export", Jours = 7 }.ToXml();
            var copy = new TacheReglee() { Config = task.Config };
            Assert.Equal(7, SerializableXml<Reglages>.LoadFromXML(copy.Config).Jours);
        }
    }
}
