using LoadResources;
using RepGestionBase;
using RepGestionBase.Metier;
using RepGestionBase.Utilitaire.IMessage;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using TemplateObjet;

namespace norroZo.IMail
{
    /// <summary>
    /// Delivers the message into the internal mailbox of each profile named imsg://&lt;no_profil&gt;,
    /// with its attachments.
    /// </summary>
    public class UMessageIMSG : UMessageProcessor
    {
        #region implementing UMessageProcessor
        public override string ID { get { return "imsg"; } }
        public override RepGestionBase.Utilitaire.IMessage.UMessageHandler.Supports Supporting { get { return UMessageHandler.Supports.Mail; } }

        public override string SchemeName
        {
            get
            {
                return LoadResources.LoadPack.Translate("Message interne");
            }
        }

        public override bool Match(string recipient)
        {
            return recipient.StartsWith("imsg://");
        }

        public override void Process(ProgressTraitment workingTraitment, IDbConnection SqlConnection, ReplicationDaemon parentDaemon, UMessage msg, IEnumerable<string> recipients, List<UMessage.Bouncing> bouncingList)
        {
            // One context is shared by every send below and is disposed only after the last
            // recipient.
            using (DisposableContexteReplicateur ctx = DisposableContexteReplicateur.Init(workingTraitment, parentDaemon, null, SqlConnection))
            {
                foreach (string recipient in recipients)
                {
                    try
                    {
                        long profil;
                        if (!long.TryParse(recipient.Substring(7).Trim('/'), out profil))
                            throw new UMessagePermanentException(LoadPack.StringFormat("Profil inconnu : {0}", recipient));

                        using (workingTraitment.Logs.DoAndLog("Message interne pour le profil {0}", profil))
                        {
                            MetierMsg m = new MetierMsg(msg.SenderName, msg.Subject);
                            // The small body is used only when the big body is exactly the empty
                            // string.
                            m.MessageBody = msg.BigBody != "" ? msg.BigBody : msg.SmallBody;
                            m.AddDestinataireNos(profil.ToString());
                            foreach (UMessageAttachment attach in msg.Attachements)
                            {
                                var pieceJointe = m.AddPieceJointe(new Ref_PieceJointeMessage(), attach.Name).GetTable("piece_jointe");
                                pieceJointe["nom"] = attach.Name;
                                // The trailing separator is trimmed before one is added, so
                                // "zone/" and "zone" both give "zone/file"; a missing file throws
                                // and bounces this recipient.
                                pieceJointe["data"] = File.ReadAllBytes(parentDaemon.Config.ZonePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + attach.DataFilename);
                            }
                            m.Send(ctx);
                        }
                    }
                    catch (Exception e)
                    {
                        // A profile that does not exist, or a message the database refuses, will
                        // not be delivered by trying again.
                        bouncingList.Add(new UMessage.Bouncing(e, recipient, false));
                    }
                }
            }
        }

        #endregion
    }
}
