/*
 * Uploads every attachment of a message from the local zone folder to the FTP folder named by each
 * recipient URL with the ftp, ftps, pftp or pftps scheme. For each recipient a new FtpClient is
 * created with the configured proxy, logged in, used for one upload per attachment after any
 * remote file of that name is deleted, and then closed. A failure for one recipient adds a bounce
 * flagged true, and the loop continues with the next recipient.
 */
using LoadResources;
using NetworkLayer.Utilitaires;
using RepGestionBase;
using RepGestionBase.Utilitaire.IMessage;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using TemplateObjet;

namespace norroZo.IMail
{
    class UMessageFTP : UMessageProcessor
    {
        #region implementing UMessageProcessor
        public override string ID { get { return "ftp"; } }
        public override RepGestionBase.Utilitaire.IMessage.UMessageHandler.Supports Supporting
        {
            get
            {
                return
                    RepGestionBase.Utilitaire.IMessage.UMessageHandler.Supports.ReadFiles |
                    RepGestionBase.Utilitaire.IMessage.UMessageHandler.Supports.WriteFiles;
            }
        }

        public override string SchemeName
        {
            get
            {
                return LoadResources.LoadPack.Translate("FTP");
            }
        }

        public override bool Match(string recipient)
        {
            return
                recipient.StartsWith("ftp://") ||
                recipient.StartsWith("pftp://") ||
                recipient.StartsWith("pftps://") ||
                recipient.StartsWith("ftps://");
        }

        public override void Process(ProgressTraitment workingTraitment, IDbConnection SqlConnection, ReplicationDaemon parentDaemon, UMessage msg, IEnumerable<string> recipients, List<UMessage.Bouncing> bouncingList)
        {
            foreach (string recipient in recipients)
            {
                try
                {
                    // Backslashes become slashes and a trailing slash is added before parsing,
                    // because attachment names are appended directly to the parsed path below.
                    string folderAddress = recipient.Replace("\\", "/");
                    if (!folderAddress.EndsWith("/"))
                        folderAddress += "/";

                    var distURL = VNWURL.FromString(folderAddress);

                    using (workingTraitment.Logs.Do("Envoi FTP sur {0}", distURL.ToSecureString()))
                    {
                        workingTraitment.Logs.DoStep("login");
                        FtpClient c = new FtpClient(parentDaemon.Config.Proxy);
                        // Upload progress is written as a log step such as "(42%)".
                        c.UploadProgress += delegate(FtpClient client, FtpClient.UploadProgressEventArgs args)
                        {
                            workingTraitment.Logs.DoStep("({0}%)", args.PercentProgress);
                        };
                        c.URL = distURL;

                        try
                        {
                            c.Login(workingTraitment);

                            workingTraitment.Logs.DoStep("uploading");
                            foreach (UMessageAttachment attach in msg.Attachements)
                            {
                                string filename = distURL.Path + attach.Name;

                                // Checked before each attachment, so a cancellation stops between
                                // uploads; whatever it throws ends in the outer catch as a bounce.
                                workingTraitment.CancelCheck();

                                using (workingTraitment.Logs.DoAndLog("Envoi FTP {1} sur {0} pour {2}", distURL.ToSecureString(), attach.Name, msg.SenderName))
                                {
                                    try
                                    {
                                        // An existing remote file with the target name is removed
                                        // first; errors are ignored so that a missing file does
                                        // not stop the upload.
                                        c.DeleteRemoteFile(workingTraitment, filename);
                                    }
                                    catch
                                    {
                                    }

                                    // The local source is the zone folder, one separator, then
                                    // DataFilename, the same as in the local-file handler.
                                    c.Upload(workingTraitment, parentDaemon.Config.ZonePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + attach.DataFilename, filename);
                                }
                            }
                        }
                        finally
                        {
                            // The connection is closed even when the login or an upload fails. The
                            // failure then reaches the outer catch.
                            c.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Every exception type gets true here, unlike the local-file handler, which
                    // passes false for path and permanent errors.
                    bouncingList.Add(new UMessage.Bouncing(e, recipient, true));
                }
            }
        }

        #endregion
    }
}
