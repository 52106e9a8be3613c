using System;
using System.IO;
using System.Linq;
using logger;
using NetworkLayer.Utilitaires;
using norroZo.IMail;
using PlugIns;
using RepGestionBase;
using RepGestionBase.Utilitaire.IMessage;
using TemplateObjet;

namespace Backend.Tests
{
    /// <summary>
    /// The service as its start joins it, on a zone folder of its own, with the servers of
    /// .ci/start-servers (SMTP 8025 into /tmp/backend-mail, FTP 2121 on /tmp/backend-ftp, SMS 8097
    /// into /tmp/backend-sms.jsonl); and a client, profile 1 (alice), that gives it messages.
    /// </summary>
    public abstract class MessagingTestBase
    {
        protected readonly StringWriter _Log = new StringWriter();
        protected readonly RepConfig _Config = new RepConfig();
        internal readonly ReplicationDaemon _Daemon;
        protected readonly ContexteMetier _Client;
        protected readonly string _Mark = Guid.NewGuid().ToString("N");
        protected readonly string _Folder;

        protected MessagingTestBase()
        {
            TestSite.ResetDatabase("message_sample.sql");
            PluginManager.DefaultManager.LoadPlugins(typeof(ContexteMetier).Assembly);
            _Config.ZonePath = Path.Combine(Path.GetTempPath(), "zone-" + _Mark);
            _Config.RemoteConfiguration.SmtpHost = "127.0.0.1";
            _Config.RemoteConfiguration.SmtpPort = 8025;
            _Config.SmsGateway = "http://127.0.0.1:8097/sms";
            _Daemon = new ReplicationDaemon(_Config, new ULog(_Log));
            _Client = new ContexteMetier(_Config, new ProgressTraitment(new UnifiedTraitment(new ULog(_Log))));
            _Client.UserParams.No_Profil = "1";
            _Client.UserParams.Username = "alice";
            _Folder = Path.Combine(Path.GetTempPath(), "depot-" + _Mark);
            Directory.CreateDirectory(_Folder);
        }

        protected string Attachment(string name, string content)
        {
            var path = Path.Combine(_Folder, "..", "source-" + _Mark + "-" + name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// A message from the client with two attachments, to the recipients.
        /// </summary>
        protected UMessage Message(params string[] recipients)
        {
            var message = new UMessage() { Subject = "Rapport " + _Mark, SmallBody = "Bjr " + _Mark, BigBody = "<p>Rapport</p>" };
            message.AddAttachment(UMessageAttachment.CreateFromFile(Attachment("rapport.txt", "rapport"), "rapport.txt", null, false));
            message.AddAttachment(UMessageAttachment.CreateFromFile(Attachment("notes.txt", "notes"), "notes.txt", null, false));
            message.AddRecipients(recipients);
            return message;
        }

        /// <summary>
        /// One round of the service, its clock at the given minutes from now.
        /// </summary>
        protected void Round(int minutes = 0)
        {
            _Daemon.TakeNewWorks();
            _Daemon.RunDueWorks(DateTime.UtcNow.AddMinutes(minutes));
        }

        protected string[] Spooled()
        {
            var spool = Path.Combine(_Config.ZonePath, "spool", "umessage");
            return Directory.Exists(spool) ? Directory.GetFiles(spool) : new string[0];
        }

        /// <summary>
        /// The mails the SMTP server received for this test.
        /// </summary>
        protected string[] Mails()
        {
            return Directory.GetFiles("/tmp/backend-mail/new").Select(File.ReadAllText).Where(m => m.Contains(_Mark)).ToArray();
        }
    }
}
