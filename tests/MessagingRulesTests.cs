using System;
using System.Linq;
using NetworkLayer.Utilitaires;
using norroZo.IMail;
using RepGestionBase.Utilitaire.IMessage;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The rules messages rest on: which channel serves a recipient, how addresses are read,
    /// mails in packs of ten, which failures are retried and after how long.
    /// </summary>
    public class MessagingRulesTests : MessagingTestBase
    {
        [Theory]
        [InlineData("imsg://2", "imsg")]
        [InlineData("jean@example.test", "mail")]
        [InlineData("mailto://jean@example.test", "mail")]
        [InlineData("ftp://h/d", "ftp")]
        [InlineData("ftps://h/d", "ftp")]
        [InlineData("pftp://h/d", "ftp")]
        [InlineData("pftps://h/d", "ftp")]
        [InlineData("/srv/depot", "file")]
        [InlineData("file:///srv/depot", "file")]
        [InlineData("sms:+33612345678", "sms")]
        [InlineData("sftp://h/d", "")]
        [InlineData(" ", "")]
        public void EachRecipientGoesToItsChannel(string recipient, string scheme)
        {
            Assert.Equal(scheme, UMessageModele.GetScheme(recipient));
        }

        [Fact]
        public void AddressesAreRead()
        {
            Assert.Equal("jean@example.test", UMessageMAIL.ExtractEmail("Jean Dupont <Jean@Example.test>"));
            Assert.Equal("Jean Dupont ", UMessageMAIL.ExtractName("Jean Dupont <Jean@Example.test>"));
            Assert.Equal("jean@example.test", UMessageMAIL.ExtractEmail("jean@example.test (Jean)"));
            Assert.Equal("Jean", UMessageMAIL.ExtractName("jean@example.test (Jean)"));
            Assert.Null(UMessageMAIL.GetMailAddress("pas une adresse"));
            Assert.True(UMessageMAIL.IsMail("a@b.fr; c@d.fr;"));
            Assert.False(UMessageMAIL.IsMail("a@b.fr; cd.fr"));
            Assert.Equal("jean@example.test", new UMessageMAIL().CleanRecipient("mailto://jean@example.test "));

            var url = VNWURL.FromString("pftps://dépôt:s%40cret@ftp.example.test:2121/entrée/");
            Assert.Equal(new object[] { "pftps", "dépôt", "s@cret", "ftp.example.test", 2121, "/entrée/" }, new object[] { url.Protocol, url.User, url.Password, url.Host, url.Port, url.Path });
            Assert.Equal("pftps://dépôt:****@ftp.example.test:2121/entrée/", url.ToSecureString());
        }

        [Fact]
        public void MailsGoInPacksOfTen()
        {
            Message(Enumerable.Range(1, 12).Select(i => "client" + i + "@example.test").ToArray()).Send(_Client);
            Round();
            Assert.Equal(new[] { 2, 10 }, Mails().Select(m => m.Split('\n').First(l => l.StartsWith("X-RcptTo:")).Count(c => c == '@')).OrderBy(n => n));
        }

        [Theory]
        [InlineData("sms:+33612345678", "http://127.0.0.1:1/sms", true)]
        [InlineData("sms:12", null, false)]
        [InlineData("ftp://127.0.0.1:1/", null, true)]
        public void PassingFailuresAreRetriedAndOthersReported(string recipient, string smsGateway, bool retried)
        {
            if (smsGateway != null)
                _Config.SmsGateway = smsGateway;
            Message(recipient, _Folder).Send(_Client);
            Round();
            Assert.Equal(retried ? 1 : 0, TestSite.Scalar("SELECT COUNT(*) FROM rep_queued_work WHERE xml LIKE @p0", "%" + recipient + "%"));
            Assert.Equal(retried ? 1 : 0, TestSite.Scalar("SELECT COUNT(*) FROM imessage WHERE sujet = 'Problème temporaire d''envoi'"));
            Assert.Equal(retried ? 0 : 1, TestSite.Scalar("SELECT COUNT(*) FROM imessage WHERE sujet = 'Erreur d''envoi'"));
        }

        [Fact]
        public void RetriesWaitLongerEachTime()
        {
            var message = new UMessage();
            Assert.Equal(new[] { 1440, 10, 30, 60, 180, 720, 1440, 1440 }, Enumerable.Range(0, 8).Select(n => (int)message.BouncingTimeWait(n).TotalMinutes));
        }
    }
}
