using LoadResources;
using RepClient.Utilitaires;
using RepGestionBase;
using RepGestionBase.Utilitaire.IMessage;
using RepGestionSQL;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml.Serialization;
using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.Meth.Standard;

namespace norroZo.IMail
{
    public class UMessageMAIL : UMessageProcessor
    {
        // retourne l'adresse email pour un destinataire, ou le destinataire lui-meme s'il n'en contient pas
        static Regex _MailAnalyzerChevron = new Regex(@"(?<name>.*)\<(?<mail>[^\>]+)\>", RegexOptions.Compiled);
        static Regex _MailAnalyzerParenthesis = new Regex(@"(?<mail>.*)\((?<name>[^\>]+)\)", RegexOptions.Compiled);

        #region implementing UMessageProcessor
        public override string ID { get { return "mail"; } }
        public override RepGestionBase.Utilitaire.IMessage.UMessageHandler.Supports Supporting { get { return UMessageHandler.Supports.MailAddress | UMessageHandler.Supports.Mail; } }

        public override string SchemeName
        {
            get
            {
                return LoadResources.LoadPack.Translate("Message électronique (mail)");
            }
        }

        public override bool Match(string recipient)
        {
            return
                recipient.StartsWith("mail://") ||
                recipient.StartsWith("mailto://") ||
                (recipient.Contains('@') && recipient.Contains('.') && !recipient.Contains("://"));
        }

        public string CleanRecipient(string recipient)
        {
            if (recipient.ToLower().StartsWith("mail://"))
                recipient = recipient.Substring(7);
            else
                if (recipient.ToLower().StartsWith("mailto://"))
                    recipient = recipient.Substring(9);

            return recipient.Trim();
        }

        public static string ExtractEmail(string recipient)
        {
            lock (_MailAnalyzerChevron)
            {
                var matches = _MailAnalyzerChevron.Matches(recipient);
                if (matches.Count > 0)
                    foreach (Match m in matches)
                        return m.Groups["mail"].Value.ToLower();

                lock (_MailAnalyzerParenthesis)
                {
                    matches = _MailAnalyzerParenthesis.Matches(recipient);
                    if (matches.Count > 0)
                        foreach (Match m in matches)
                            return m.Groups["mail"].Value.Trim().ToLower();
                }
            }

            return recipient.ToLower();
        }

        public static string ExtractName(string recipient, string defaultValue = "")
        {
            lock (_MailAnalyzerChevron)
            {
                var matches = _MailAnalyzerChevron.Matches(recipient);
                if (matches.Count > 0)
                    foreach (Match m in matches)
                        return m.Groups["name"].Value;

                lock (_MailAnalyzerParenthesis)
                {
                    matches = _MailAnalyzerParenthesis.Matches(recipient);
                    if (matches.Count > 0)
                        foreach (Match m in matches)
                            return m.Groups["name"].Value;
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns null instead of throwing when the extracted address is empty, lacks '@' or '.',
        /// or contains a space; "Bob &lt;bob&gt;" gives null. Other malformed addresses still make
        /// the MailAddress constructor throw a FormatException.
        /// </summary>
        public static MailAddress GetMailAddress(string source)
        {
            var email = ExtractEmail(source);
            var name = ExtractName(source, "");

            if (email != "" && email.Contains('@') && email.Contains('.') && !email.Contains(' '))
                return new System.Net.Mail.MailAddress(email, name, System.Text.Encoding.UTF8);
            else
                return null;
        }

        /// <summary>
        /// Blocks the caller until the asynchronous send completes, fails, is cancelled or times
        /// out, so callers get ordinary exceptions.
        /// </summary>
        public static void SendMail(ProgressTraitment traitment, ReplicationDaemon daemon, System.Net.Mail.MailMessage msg, bool systemSend = false)
        {
            // Builds a "a@x; b@y" list that is used only in the log line.
            StringBuilder sbTo = new StringBuilder();
            foreach (var to in msg.To)
            {
                if (sbTo.Length > 0)
                    sbTo.Append("; ");

                sbTo.Append(to.Address);
            }

            using (traitment.Logs.DoAndLog("Envoi mail de {0} à {1}", msg.From != null ? msg.From.Address : "", sbTo.ToString()))
            {
                var rmtConfig = daemon.Config.RemoteConfiguration;
                // The gateway host is checked here only when From is missing. In that case the
                // first To address becomes the sender, and a message with neither From nor To is
                // refused.
                if (msg.From == null)
                {
                    if (rmtConfig.SmtpHost == null || rmtConfig.SmtpHost == "")
                        throw new Exception(LoadResources.LoadPack.Translate("Passerelle mail non renseignée !"));

                    if (msg.From == null && msg.To.Count > 0)
                        msg.From = msg.To[0];

                    if (msg.From == null)
                        throw new Exception(LoadResources.LoadPack.Translate("Aucune adresse d'expédition définie pour le système !?"));
                }

                // An IOException is retried while trials is positive, so one send can be attempted
                // up to four times. Each attempt gets a new SmtpClient and wait handle, both
                // disposed in the finally.
                int trials = 3;
                while (true)
                {
                    EventWaitHandle waiter = new EventWaitHandle(false, EventResetMode.AutoReset);

                    System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient(rmtConfig.SmtpHost, rmtConfig.SmtpPort);
                    try
                    {
                        smtp.DeliveryMethod = SmtpDeliveryMethod.Network;

                        smtp.EnableSsl = daemon.Config.RemoteConfiguration.SmtpSSL;

                        // Credentials are set only when a user or password is configured;
                        // otherwise none are set.
                        if (daemon.Config.RemoteConfiguration.SmtpUser != "" || daemon.Config.RemoteConfiguration.SmtpPassword != "")
                            smtp.Credentials = new System.Net.NetworkCredential(rmtConfig.SmtpUser, rmtConfig.SmtpPassword);

                        Exception err = null;
                        // Runs when SendAsync completes: it stores the error, if any, and signals
                        // the wait handle that the loop below polls.
                        smtp.SendCompleted += delegate(object sender, AsyncCompletedEventArgs e)
                            {
                                try
                                {
                                    err = e.Error;
                                    waiter.Set();
                                }
                                catch (Exception)
                                {
                                }
                            };

                        traitment.Logs.DoStep("envoi");
                        smtp.SendAsync(msg, null);

                        var time = 0;
                        // Polls every 500 ms. time counts only these waits, so the timeout fires
                        // once more than 300000 ms of waiting have passed without completion.
                        while (!waiter.WaitOne(500, false))
                        {
                            try
                            {
                                traitment.CancelCheck();

                                time += 500;
                                if (err != null)
                                    throw err;

                                if (time > 5 * 60 * 1000)
                                    throw new TimeoutException();
                            }
                            catch (Exception e) when (e is CancelException || e is TimeoutException)
                            {
                                // On cancellation or timeout the pending SMTP send is aborted before
                                // the error is rethrown.
                                smtp.SendAsyncCancel();
                                throw;
                            }
                        }

                        // After the signal, an error reported by SendCompleted is rethrown here.
                        // An SmtpException, including SmtpFailedRecipientException, then goes
                        // through the SmtpException handler below.
                        if (err != null)
                            throw err;
                        break;
                    }
                    catch (IOException e)
                    {
                        if (trials > 0)
                        {
                            traitment.Logs.Warning(e, "Erreur de communication avec la passerelle mail, réessai");
                            trials--;
                        }
                        else
                            throw;
                    }
                    catch (SmtpException e)
                    {
                        // Three network failures behind an SmtpException become translated
                        // messages naming the host and port. Any other SmtpException, including a
                        // failed-recipient one, is rethrown unchanged so the caller can classify
                        // it by status code.
                        System.Net.WebException webException = e.InnerException as System.Net.WebException;
                        if (webException != null)
                        {
                            if (webException.Status == System.Net.WebExceptionStatus.NameResolutionFailure)
                                throw new Exception(LoadPack.StringFormat("L'hôte de passerelle mail {0} est inconnu", rmtConfig.SmtpHost));
                            else if (webException.Status == System.Net.WebExceptionStatus.ConnectFailure)
                                throw new Exception(LoadPack.StringFormat("Erreur de connexion avec la passerelle mail {0}:{1}", rmtConfig.SmtpHost, rmtConfig.SmtpPort));
                            else if (webException.Status == System.Net.WebExceptionStatus.Timeout)
                                throw new Exception(LoadPack.StringFormat("La passerelle mail {0}:{1} ne répond pas", rmtConfig.SmtpHost, rmtConfig.SmtpPort));
                        }

                        throw;
                    }
                    finally
                    {
                        smtp.Dispose();
                        waiter.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// True when every non-empty, trimmed, ';'-separated part passes FormatString.IsMail. An
        /// empty string or ";" has no parts to check and gives true.
        /// </summary>
        public static bool IsMail(string mailAddress)
        {
            foreach (string expAdd in mailAddress.ToLower().Split(';'))
            {
                var add = expAdd.Trim();
                if (add != "")
                    if (!FormatString.IsMail(add))
                        return false;
            }

            return true;
        }

        /// <summary>
        /// Recipient strings are copied into a queue that packs are drained from. Each pack repeats
        /// the gateway check and the sender lookup.
        /// </summary>
        public override void Process(ProgressTraitment workingTraitment, IDbConnection sqlConnection, ReplicationDaemon parentDaemon, UMessage msg, IEnumerable<string> recipients, List<UMessage.Bouncing> bouncingList)
        {
            // A null connection means none was supplied. One is then taken from the pool for each
            // profile lookup and released with Delock in the matching finally, while a supplied
            // connection is used as is.
            bool ConnectionIsLocal = sqlConnection == null;
            // Ten addresses per message: 25 non-blank recipients give packs of 10, 10 and 5.
            const int packSize = 10;

            Queue<string> Recipients = new Queue<string>();
            foreach (var recipient in recipients)
                Recipients.Enqueue(recipient);

            workingTraitment.Logs.DoStep("envoi");

            while (Recipients.Count > 0)
            {
                // Holds the streams of this pack's attachments, closed in the finally whether or
                // not the send succeeded; errors while closing are swallowed.
                Queue<Stream> streamsToClose = new Queue<Stream>();
                try
                {
                    List<string> currentPackRecipients = new List<string>();
                    while (Recipients.Count > 0 && currentPackRecipients.Count < packSize)
                        currentPackRecipients.Add(Recipients.Dequeue());

                    // Envoi mail
                    try
                    {
                        // Traitement mail
                        RepRemoteConfig rmtConfig = parentDaemon.Config.RemoteConfiguration;
                        // Without a gateway, every pack fails here and the general catch bounces
                        // it with true.
                        if (rmtConfig.SmtpHost == null || rmtConfig.SmtpHost == "")
                            throw new Exception(LoadResources.LoadPack.Translate("Passerelle mail non renseignée, vous pouvez la paramétrer dans les options du service de réplication !"));

                        MailAddress fromAddr = null;
                        if (msg.SystemName != null && msg.SystemName != "")
                        {
                            // Le document contient une adresse d'expéditeur, on la vérifie
                            try
                            {
                                // A SystemName that GetMailAddress rejects gives null, and one
                                // that makes it throw is ignored, so both lead to the profile
                                // lookup below.
                                fromAddr = GetMailAddress(msg.SystemName);
                            }
                            catch { } // adresse invalide

                            if (fromAddr == null)
                            {
                                // on cherche l'adresse de l'admin
                                if (ConnectionIsLocal)
                                    sqlConnection = parentDaemon.SqlPool.GetConnection(workingTraitment);
                                try
                                {
                                    // Each row whose email column holds '@' replaces fromAddr, so
                                    // the last such row wins. If building that address fails, the
                                    // lookup stops with a message naming the profile.
                                    new SQLDirectReader(sqlConnection, "SELECT utilisateur, email FROM profil WHERE no_profil = '16384'")
                                        .OnData(delegate(SQLDirectReader reader, SQLReaderResult result)
                                        {
                                            while (result.DataReader.Read())
                                                try
                                                {
                                                    if (ExtractEmail(result.DataReader.GetString(1)).Contains('@'))
                                                        fromAddr = new MailAddress(result.DataReader.GetString(1), FormatString.StylePrenom(result.DataReader.GetString(0)));
                                                }
                                                catch
                                                {
                                                    throw new Exception(LoadPack.StringFormat("L'adresse mail d'envoi du profil {1} (\"{0}\") n'est pas une adresse valide. Vous pouvez la corriger dans les options du profil.", result.DataReader.GetString(1), FormatString.StylePrenom(result.DataReader.GetString(0))));
                                                }
                                        }).Execute(workingTraitment);
                                }
                                finally
                                {
                                    if (ConnectionIsLocal)
                                        parentDaemon.SqlPool.Delock(sqlConnection);
                                }
                            }

                            if (fromAddr == null)
                                throw new Exception(LoadPack.StringFormat("Aucune adresse mail valide définie pour le système, renseignez une adresse valide pour l'administrateur !"));
                        }
                        else
                        {
                            if (ConnectionIsLocal)
                                sqlConnection = parentDaemon.SqlPool.GetConnection(workingTraitment);
                            try
                            {
                                workingTraitment.Logs.DoStep("cherche addr. exp.");
                                string adr = null;
                                string fullnam = null;
                                // The sender id goes into the SQL literal with its single quotes
                                // doubled. If several rows come back, the name and email of the
                                // last one are kept.
                                new SQLDirectReader(sqlConnection, string.Format("SELECT utilisateur, email FROM profil WHERE no_profil = '{0}'", Convert.ToString(msg.Sender).Replace("'", "''")))
                                    .OnData(delegate(SQLDirectReader reader, SQLReaderResult result)
                                    {
                                        while (result.DataReader.Read())
                                        {
                                            fullnam = result.DataReader.GetString(0);
                                            adr = result.DataReader.GetString(1);
                                        }
                                    }).Execute(workingTraitment);

                                // An empty or missing email leaves fromAddr null and triggers the
                                // error below, while an invalid one is reported with the profile
                                // name.
                                if (adr != null && adr != "")
                                    try
                                    {
                                        fromAddr = new MailAddress(adr, fullnam, System.Text.Encoding.UTF8);
                                    }
                                    catch
                                    {
                                        throw new Exception(LoadPack.StringFormat("L'adresse mail d'envoi du profil {1} (\"{0}\") n'est pas une adresse valide. Vous pouvez la corriger dans les options du profil.", adr, fullnam));
                                    }

                                if (fromAddr == null)
                                {
                                    throw new Exception(LoadPack.StringFormat("Aucune adresse mail définie pour le profil {0}. Vous pouvez la définir dans les options du profil.", msg.SenderName));
                                }
                            }
                            finally
                            {
                                if (ConnectionIsLocal)
                                    parentDaemon.SqlPool.Delock(sqlConnection);
                            }
                        }

                        // Dépose du message
                        System.Net.Mail.MailMessage mai = new System.Net.Mail.MailMessage();
                        // Blank recipients are skipped. One that GetMailAddress rejects yields
                        // null, and adding null to the To collection throws, which sends the whole
                        // pack to the general catch with true.
                        foreach (var recipient in currentPackRecipients)
                        {
                            string cleanRecipient = CleanRecipient(recipient);
                            if (cleanRecipient != "")
                                mai.To.Add(GetMailAddress(cleanRecipient));
                        }

                        // When no recipient of the pack survives cleaning, nothing is sent and
                        // nothing is bounced.
                        if (mai.To.Count > 0)
                        {
                            // Falls back to UTF-8 for the subject and body when the message has no
                            // encoding.
                            var enc = msg.Encoding;
                            if (enc == null)
                                enc = System.Text.Encoding.UTF8;

                            mai.SubjectEncoding = enc;
                            mai.BodyEncoding = enc;
                            mai.From = fromAddr;

                            mai.IsBodyHtml = true;
                            mai.Subject = msg.Subject;
                            mai.SubjectEncoding = enc;
                            mai.BodyEncoding = enc;

                            // The header identifies the sending installation by product version,
                            // licence ID and environment value.
                            mai.Headers.Add("X-Sender", "Polaris [" + LoadPack.ProductVersion.ToString() + "] " + parentDaemon.Licence.LicenceID + " // NUR " + parentDaemon.Environment.NUR);

                            // This assignment decides the body format, replacing the true set
                            // above.
                            mai.IsBodyHtml = msg.BigBodyIsHTML;
                            mai.Body = msg.BigBody;

                            // Refills the pack when blank recipients left fewer than ten
                            // addresses: a pack of 10 with 2 blanks has 8 addresses, then takes 2
                            // more from the queue. These are added to currentPackRecipients so
                            // that a bounce covers them too.
                            while (Recipients.Count > 0 && mai.To.Count < packSize)
                            {
                                string recstr = Recipients.Dequeue();
                                currentPackRecipients.Add(recstr);
                                if (CleanRecipient(recstr) != "")
                                    mai.To.Add(GetMailAddress(CleanRecipient(recstr)));
                            }

                            foreach (UMessageAttachment attachment in msg.Attachements)
                            {
                                // Attachment data is looked for first in the zone's "xfers"
                                // subfolder and, if absent there, directly in the zone folder.
                                string fileName = parentDaemon.Config.ZonePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + "xfers" + Path.DirectorySeparatorChar + attachment.DataFilename;
                                if (!File.Exists(fileName))
                                    fileName = parentDaemon.Config.ZonePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + attachment.DataFilename;

                                var fileStream = File.OpenRead(fileName);
                                streamsToClose.Enqueue(fileStream);

                                // The Attachment reads from the open stream when the message is
                                // sent, which is why the stream is closed only in the finally.
                                mai.Attachments.Add(new Attachment(fileStream, attachment.Name, attachment.ContentType));
                            }

                            // The last argument is true when the sender came from SystemName.
                            SendMail(workingTraitment, parentDaemon, mai, msg.SystemName != null && msg.SystemName != "");
                        }
                    }
                    catch (UMessagePermanentException e)
                    {
                        // A permanent failure bounces every recipient string of the pack with
                        // false.
                        bouncingList.Add(new UMessage.Bouncing(e, currentPackRecipients.ToArray(), false));
                    }
                    catch (SmtpFailedRecipientException e)
                    {
                        // The listed status codes count as hard bounces (false). Any other
                        // recipient failure code, such as a busy or full mailbox, is kept with
                        // true.
                        switch(e.StatusCode)
                        {
                                // hard bouncing
                            case SmtpStatusCode.ClientNotPermitted:
                            case SmtpStatusCode.CommandUnrecognized:
                            case SmtpStatusCode.CommandNotImplemented:
                            case SmtpStatusCode.CommandParameterNotImplemented:
                            case SmtpStatusCode.MailboxUnavailable:
                            case SmtpStatusCode.MailboxNameNotAllowed:
                                bouncingList.Add(new UMessage.Bouncing(e, currentPackRecipients.ToArray(), false));
                                break;

                            default:
                                bouncingList.Add(new UMessage.Bouncing(e, currentPackRecipients.ToArray(), true));
                                break;
                        }
                    }
                    catch (System.Exception e)
                    {
                        // Any other exception, including gateway, sender lookup and file errors,
                        // bounces the whole pack with true.
                        bouncingList.Add(new UMessage.Bouncing(e, currentPackRecipients.ToArray(), true));
                    }
                }
                finally
                {
                    try
                    {
                        while (streamsToClose.Count > 0)
                            streamsToClose.Dequeue().Close();
                    }
                    catch
                    {
                    }
                }
            }
        }

        #endregion
    }
}
