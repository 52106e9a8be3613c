using LoadResources;
using NetworkLayer.Utilitaires;
using RepClient.Utilitaires;
using RepGestionBase;
using RepGestionBase.Utilitaire.IMessage;
using RepGestionSQL;
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using TemplateObjet;

namespace norroZo.IMail
{
    class UMessageFILE : UMessageProcessor
    {
        #region implementing UMessageProcessor
        public override string ID { get { return "file"; } }
        public override RepGestionBase.Utilitaire.IMessage.UMessageHandler.Supports Supporting
        {
            get
            {
                return
                    RepGestionBase.Utilitaire.IMessage.UMessageHandler.Supports.WriteFiles |
                    RepGestionBase.Utilitaire.IMessage.UMessageHandler.Supports.WriteDownwardFile;
            }
        }

        public override string SchemeName
        {
            get
            {
                return LoadResources.LoadPack.Translate("Fichier local");
            }
        }

        /// <summary>
        /// Strings shorter than two characters are refused before Substring(1) runs; "C:\out"
        /// matches because Substring(1) gives ":\out".
        /// </summary>
        public override bool Match(string recipient)
        {
            if (recipient.Length < 2)
                return false;

            return recipient.StartsWith("file://") || recipient.StartsWith("/") || recipient.Substring(1).StartsWith(":\\");
        }

        public override void Process(ProgressTraitment workingTraitment, IDbConnection SqlConnection, ReplicationDaemon parentDaemon, UMessage msg, IEnumerable<string> recipients, List<UMessage.Bouncing> bouncingList)
        {
            foreach (string recipientUri in recipients)
            {
                try
                {
                    string recipient;

                    if (recipientUri.StartsWith("file://"))
                        recipient = recipientUri.Substring(7);
                    else
                        recipient = recipientUri;

                    // Both slash kinds become the platform separator, so "C:/out" and "C:\out"
                    // name the same folder, and the separator added next makes the value a folder.
                    recipient = recipient.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);

                    if (!recipient.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        recipient += Path.DirectorySeparatorChar.ToString();

                    foreach (UMessageAttachment attach in msg.Attachements)
                        using (workingTraitment.Logs.DoAndLog("Dépose du fichier dans {0} pour {1}", recipient + attach.Name, msg.SenderName))
                            File.Copy(parentDaemon.Config.ZonePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + attach.DataFilename, CombineInFolder(recipient, attach.Name));
                }
                catch (Exception e)
                {
                    bouncingList.Add(new UMessage.Bouncing(e, recipientUri, 
                        !(e is UMessagePermanentException) &&
                        !(e is DirectoryNotFoundException) &&
                        !(e is FileNotFoundException) &&
                        !(e is PathTooLongException) &&
                        !(e is DriveNotFoundException) &&
                        !(e is PathTooLongException)));
                }
            }
        }


        #endregion

        /// <summary>
        /// Resolves name against folder and throws UMessagePermanentException unless the result
        /// lies strictly inside the folder, compared ignoring case. With "/out/", "a.txt" gives
        /// "/out/a.txt", while "../x" resolves to "/x" and an empty name to "/out/" itself, both
        /// rejected.
        /// </summary>
        private static string CombineInFolder(string folder, string name)
        {
            string baseFull = Path.GetFullPath(folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar.ToString();

            string target = Path.GetFullPath(Path.Combine(baseFull, name));
            if (!target.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) || target.Length <= baseFull.Length)
                throw new UMessagePermanentException(LoadPack.StringFormat("Nom de fichier invalide : {0}", name));

            return target;
        }
    }
}
