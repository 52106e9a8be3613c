/*
 * Tests the unified message pipeline end to end. A message built by the base class's Message
 * helper is sent through the client, which spools its attachments and writes a queued work row.
 * The daemon later delivers it according to the scheme of each recipient, either through
 * TakeNewWorks or through Round. The tests share the base's folder, mark and configuration, and
 * the mark ties queued rows, subjects and paths to one test. Delivery happens only when queued
 * work is taken, so every test must send before it runs a round.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using norroZo.IMail;
using RepGestionBase;
using RepGestionBase.Utilitaire.IMessage;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Unified messages: composed and queued by a client, delivered by the service over each
    /// channel, retried or reported when they fail.
    /// </summary>
    public class MessagingTests : MessagingTestBase
    {
        [Fact]
        public void TheServiceStartsItsPluginsAndDeliversWhatIsQueued()
        {
            // The settings file sits beside the test folder and carries the mark in its name, so
            // parallel runs do not share it.
            var settings = Path.Combine(_Folder, "..", "backend-" + _Mark + ".xml");
            // The stock configuration is copied with its zone path replaced by this test's zone,
            // so the started service reads the same queue as the client.
            File.WriteAllText(settings, File.ReadAllText(Path.Combine(TestSite.Root, "Backend", "backend.xml")).Replace("/tmp/backend-zone", _Config.ZonePath));
            // The service runs as a separate process with the settings path as its argument, so
            // this test covers plugin start-up as well as delivery.
            using (var service = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(TestSite.Root, "Backend", "bin", "Debug", "net48", "Backend.exe") + "\" \"" + settings + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    Message(_Folder).Send(_Client);
                    // Polls up to 100 times at 200 ms, about 20 seconds in all, and stops as soon
                    // as both attachments have landed in the folder.
                    for (int i = 0; i < 100 && Directory.GetFiles(_Folder).Length < 2; i++)
                        Thread.Sleep(200);
                }
                finally
                {
                    // The kill sits in finally, so the service process is stopped even when
                    // sending throws or the wait times out.
                    service.Kill();
                }
            }
            // The names are sorted before comparing because the order of GetFiles is not fixed.
            Assert.Equal(new[] { "notes.txt", "rapport.txt" }, Directory.GetFiles(_Folder).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void AMessageIsQueuedWithItsAttachmentsSpooledAndOneWithoutRecipientIsRefused()
        {
            Message(_Folder).Send(_Client);
            // Both attachments of the helper's message are expected in the spool right after
            // sending, before any delivery.
            Assert.Equal(2, Spooled().Length);
            // Exactly one queued work row carries the mark and is not yet flagged enqueued.
            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(*) FROM rep_queued_work WHERE NOT enqueued AND xml LIKE @p0", "%" + _Mark + "%"));
            // A message with no recipient is refused when it is sent, with a plain Exception, and
            // not later at delivery.
            var ex = Assert.Throws<Exception>(() => Message().Send(_Client));
            Assert.Equal("Aucun destinataire n'a été précisé", ex.Message);
        }

        [Fact]
        public void InternalMessagesReachTheProfilesWithTheirAttachmentsWhenQueued()
        {
            Message("imsg://1", "imsg://2").Send(_Client);
            // TakeNewWorks processes the queue in this thread, so the assertions below see the
            // delivered state.
            _Daemon.TakeNewWorks();

            // One profile row per internal recipient gives 2 rows.
            Assert.Equal(2, TestSite.Scalar("SELECT COUNT(*) FROM imessage AS m JOIN imessage_profil AS p USING (no_imessage) WHERE m.sujet = @p0 AND m.expediteur = 'alice'", "Rapport " + _Mark));
            // 2 recipients times 2 attachments gives 4 links, each named like its stored
            // attachment and holding data.
            Assert.Equal(4, TestSite.Scalar("SELECT COUNT(*) FROM piece_jointe_imessage AS l JOIN piece_jointe AS p USING (no_piece_jointe) JOIN imessage AS m USING (no_imessage) WHERE m.sujet = @p0 AND l.nom = p.nom AND p.data IS NOT NULL", "Rapport " + _Mark));
            Assert.Equal(0, TestSite.Scalar("SELECT COUNT(*) FROM rep_queued_work"));
            Assert.Empty(Spooled());

            // An unknown profile sits next to a valid folder. The queue still empties and the log
            // records the refusal.
            Message("imsg://999", _Folder).Send(_Client);
            _Daemon.TakeNewWorks();
            Assert.Equal(0, TestSite.Scalar("SELECT COUNT(*) FROM rep_queued_work"));
            Assert.Contains("refusé", _Log.ToString());
        }

        [Fact]
        public void AMailWithBothAttachmentsGoesThroughTheSmtpServerAndTheSentCopyIsKept()
        {
            // The three recipients use three address forms: bare, display name with angle
            // brackets, and a trailing comment in parentheses.
            Message("alice@example.test", "Bruno <bruno@example.test>", "carole@example.test (Carole)").Send(_Client);
            Round();

            // The three recipients go out as one mail, and the X-RcptTo header below lists all
            // three as bare addresses.
            var mail = Assert.Single(Mails());
            Assert.Contains("From: \"alice\" <alice@example.test>", mail);
            Assert.Contains("X-RcptTo: alice@example.test, bruno@example.test, carole@example.test", mail);
            Assert.Contains("filename=rapport.txt", mail);
            Assert.Contains("filename=notes.txt", mail);
            // The sent copy is stored as an imessage with the envoye flag set.
            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(*) FROM imessage WHERE envoye AND sujet = @p0", "Rapport " + _Mark));
            Assert.Empty(Spooled());
        }

        [Fact]
        public void FilesGoToAnFtpFolder()
        {
            // The active-mode folder exists before sending. The passive one is created only after
            // sending, because the upload happens during Round.
            Directory.CreateDirectory("/tmp/backend-ftp/" + _Mark);
            Message("ftp://127.0.0.1:2121/" + _Mark + "/", "pftp://127.0.0.1:2121/" + _Mark + "/passif").Send(_Client);
            Directory.CreateDirectory("/tmp/backend-ftp/" + _Mark + "/passif");
            Round();
            // The assertions expect rapport.txt in the active-mode folder and notes.txt in the
            // passive one.
            Assert.Equal("rapport", File.ReadAllText("/tmp/backend-ftp/" + _Mark + "/rapport.txt"));
            Assert.Equal("notes", File.ReadAllText("/tmp/backend-ftp/" + _Mark + "/passif/notes.txt"));
        }

        [Fact]
        public void FilesGoToALocalFolder()
        {
            Message("file://" + _Folder).Send(_Client);
            Round();
            Assert.Equal("notes", File.ReadAllText(Path.Combine(_Folder, "notes.txt")));
        }

        [Fact]
        public void TheShortBodyGoesByTextMessage()
        {
            Message("sms:+33612345678").Send(_Client);
            Round();
            // The text channel writes one JSON line per message to a file. The line must name the
            // number and contain the short body with the mark.
            Assert.Contains(File.ReadAllLines("/tmp/backend-sms.jsonl"), l => l.Contains("\"to\": \"+33612345678\"") && l.Contains("Bjr " + _Mark));
        }

        [Fact]
        public void AMailThatCannotGoIsRetriedLaterAndTheSenderWarned()
        {
            // Port 1 makes the SMTP connection fail, so delivery fails for a temporary reason.
            _Config.RemoteConfiguration.SmtpPort = 1;
            Message("alice@example.test").Send(_Client);
            Round();

            // The sender receives one warning whose body announces a retry in 10 minutes.
            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(*) FROM imessage WHERE sujet = 'Problème temporaire d''envoi' AND corps LIKE '%dans 10 minutes%'"));
            // The work is requeued due between 9 and 11 minutes from now, with a bounce count of
            // 1.
            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(*) FROM rep_queued_work WHERE due BETWEEN @p0 AND @p1 AND xml LIKE '%<bounce>1</bounce>%'", DateTime.UtcNow.AddMinutes(9), DateTime.UtcNow.AddMinutes(11)));
            // The attachments stay spooled so the retry can still send them.
            Assert.Equal(2, Spooled().Length);

            _Config.RemoteConfiguration.SmtpPort = 8025;
            // With the port restored, the next round delivers the one mail, and the queue and the
            // spool are emptied.
            Round(11);
            Assert.Single(Mails());
            Assert.Equal(0, TestSite.Scalar("SELECT COUNT(*) FROM rep_queued_work"));
            Assert.Empty(Spooled());
        }

        [Fact]
        public void AFolderThatDoesNotExistIsReportedAsAnError()
        {
            // A missing target folder is not retried. Profile 1 receives an error message, and the
            // queue and the spool are cleared at once.
            Message(Path.Combine(_Folder, "absent")).Send(_Client);
            Round();
            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(*) FROM imessage AS m JOIN imessage_profil AS p USING (no_imessage) WHERE m.sujet = 'Erreur d''envoi' AND p.no_profil = 1"));
            Assert.Equal(0, TestSite.Scalar("SELECT COUNT(*) FROM rep_queued_work"));
            Assert.Empty(Spooled());
        }

        [Fact]
        public void PlaceholdersAreResolvedInTheTextsAndTheAttachmentNames()
        {
            // {y}, {m} and {client} are resolved in the subject. {inconnue} has no value, so the
            // body keeps it literally, as the assertion below shows.
            var message = new UMessage() { Subject = "Relevé {y}-{m} {client} " + _Mark, BigBody = "<p>{inconnue}</p>" };
            message.BaliseGetValue += balise => { if (balise.BaliseName == "client") balise.Value = "Dupont"; };
            // The balise given with the attachment resolves its file name, so the expected file is
            // releve-dupont.txt, taking its case from that balise and not from the event handler.
            message.AddAttachment(UMessageAttachment.CreateFromFile(Attachment("releve.txt", "x"), "releve-{Client}.txt", null, false), "", UMessageAttachmentZipMethod.No_zip, new[] { new UMessage.Balise("Client", "dupont") });
            message.AddRecipient(_Folder);
            message.Send(_Client);
            Round();
            // The expected subject is built from the current year and month at assertion time.
            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(*) FROM imessage WHERE envoye AND sujet = @p0 AND corps = '<p>{inconnue}</p>'", "Relevé " + DateTime.Now.ToString("yyyy-MM") + " Dupont " + _Mark));
            Assert.True(File.Exists(Path.Combine(_Folder, "releve-dupont.txt")));
        }

        [Fact]
        public void AttachmentsAskedZippedGoAsZipArchives()
        {
            var message = new UMessage() { Subject = _Mark };
            // With the Zip method the delivered file is gros.txt.zip, holding one entry named
            // gros.txt.
            message.AddAttachment(UMessageAttachment.CreateFromFile(Attachment("gros.txt", "contenu"), "gros.txt", null, false), "", UMessageAttachmentZipMethod.Zip);
            message.AddRecipient(_Folder);
            message.Send(_Client);
            Round();
            using (var zip = new ZipArchive(File.OpenRead(Path.Combine(_Folder, "gros.txt.zip"))))
            using (var entry = new StreamReader(zip.GetEntry("gros.txt").Open()))
                Assert.Equal("contenu", entry.ReadToEnd());
        }

        [Fact]
        public void SendNowDeliversAtOnceInsideTheService()
        {
            using (var ctx = DisposableContexteReplicateur.Init(new TemplateObjet.ProgressTraitment(_Daemon.Logs), _Daemon, null))
            {
                // SendNow delivers inside the service's context, without the queue. The folder
                // receives both files, and the failed text message does not appear among the
                // returned bounces.
                var bounces = Message(_Folder, "sms:12").SendNow(ctx, "{{mag}}");
                Assert.Equal(2, Directory.GetFiles(_Folder).Length);
                Assert.Empty(bounces);
            }
            // The failure for sms:12 shows up instead as an error imessage whose body names that
            // recipient.
            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(*) FROM imessage WHERE sujet = 'Erreur d''envoi' AND corps LIKE '%sms:12%'"));
            // No imessage is flagged envoye after SendNow.
            Assert.Equal(0, TestSite.Scalar("SELECT COUNT(*) FROM imessage WHERE envoye"));
        }
    }
}
