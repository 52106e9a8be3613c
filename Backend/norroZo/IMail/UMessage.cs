/*
 * Represents a message queued for delivery to recipients of several address schemes, such as
 * "imsg" and "ftp". It is serializable to XML and runs as queued work. Callers fill in recipients,
 * subject, bodies and attachments, then call Send to enqueue a prepared copy, or SendNow to
 * deliver at once. Preparation resolves {placeholders}, moves attachments into a spool path and
 * sets the sender identity. At run time recipients are grouped by scheme and handed to registered
 * UMessageProcessor handlers, which report failures as Bouncing entries. Retryable failures are
 * re-enqueued with growing delays via SendBounces, while permanent ones are reported back through
 * an internal message.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using System.Web;
using LoadResources;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using NetworkLayer.Comm;
using NetworkLayer.Utilitaires;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Metier;
using RepGestionBase.Utilitaire.IMail;
using RepGestionBase.Utilitaire.IMessage;
using RepGestionSQL;
using System.Data;
using TemplateObjet;
using LoadResources;

namespace norroZo.IMail
{
	/// <summary>
	/// XmlSerializer must know the concrete Encoding and fallback subclasses that the Encoding
	/// property may hold, otherwise serializing a message carrying e.g. a UTF8Encoding fails.
	/// </summary>
	[XmlInclude(typeof(UnicodeEncoding)), XmlInclude(typeof(UTF7Encoding)), XmlInclude(typeof(UTF8Encoding)),
	XmlInclude(typeof(UTF32Encoding)), XmlInclude(typeof(ASCIIEncoding)), XmlInclude(typeof(Encoding)),
    XmlInclude(typeof(DecoderExceptionFallback)), XmlInclude(typeof(DecoderFallback)),
    XmlInclude(typeof(DecoderReplacementFallback)), XmlInclude(typeof(EncoderFallback)),
    XmlInclude(typeof(EncoderReplacementFallback))]
	public class UMessage : RepQueuedWork
	{
		/// <summary>
		/// XmlSerializer needs a public parameterless constructor to rebuild messages from their
		/// XML form, as LoadFromXML does in _PrepareSending and SendBounces.
		/// </summary>
		public UMessage()
		{
			
		}

		public UMessage(UMessageModele templateMsg)
		{
			// Builds the base elements from the template's serialized XML through LoadFromXML
			// instead of assigning the template object to the field.
			_MsgBaseElements= templateMsg.LoadFromXML(templateMsg.ToXml());
		}
		/// <summary>
		/// Holds recipients, subject, bodies, encoding, priority and the attachment naming and
		/// zipping settings. Most public properties below delegate here, so those values are
		/// serialized under this class's element names.
		/// </summary>
		private UMessageModele _MsgBaseElements = new UMessageModele();
		private List<UMessageAttachment> _Attachments = new List<UMessageAttachment>();
		
		private string _SystemName = null;
		private string _Sender = null;
        private string _SenderName = null;
		/// <summary>
		/// Number of retry rounds already scheduled for this copy; 0 on the first attempt. It
		/// selects the next delay in BouncingTimeWait, and a non-zero value stops _ProceedToSend
		/// from storing another sent copy.
		/// </summary>
		private int _BouncingNo = 0;
        private string _TargetDirectory = null;

		/// <summary>
		/// One failed delivery to one or more addresses. Retry true marks a temporary failure that
		/// SendBounces re-enqueues; false marks a permanent failure reported through _SendError.
		/// </summary>
		public class Bouncing
		{
			public string[] Address = new string[0];
			public string Error = "";
			public bool Retry = false;
			public Bouncing(Exception ex, string[] recipients, bool retry)
			{
				Address = recipients;
				Error = ex.Message;
				Retry = retry;
			}
			public Bouncing(Exception ex, string recipient, bool retry)
				:this(ex, new string[] { recipient }, retry)
			{
			}
		};

		/// <summary>
		/// Registration goes to UMessageModele's scheme registry, which _ProceedToSend and
		/// OnEnqueue query through GetSchemeHandler; force is passed through unchanged.
		/// </summary>
		public static bool RegisterProcessingHandler(UMessageProcessor msgProcess, bool force = false)
		{
			return UMessageModele.RegisterScheme(msgProcess, force);
		}

        /// <summary>
        /// Returns the first recipient scheme other than "imsg", or "imsg" if there is none.
        /// Example: schemes {imsg, ftp} give "ftp". GetSchemes returns a HashSet, so with several
        /// other schemes the result depends on set enumeration order.
        /// </summary>
        private string GetProcessDefaultScheme()
        {
            string s = "imsg";
            foreach (string sch in this._MsgBaseElements.GetSchemes().Where(other => other != "imsg"))
            {
                s = sch;
                break;
            }
            return s;
        }

        /// <summary>
        /// The limit is 2 when the default scheme from GetProcessDefaultScheme is "ftp", and 1
        /// otherwise.
        /// </summary>
        public override int MaxProcessOfThisType
        {
            get { if (this.GetProcessDefaultScheme() == "ftp") return 2; return 1; }
        }

        /// <summary>
        /// Appends the default scheme to the base type, giving e.g. "&lt;base&gt;+ftp". Messages
        /// for different schemes thus report different process types and pick up the limit that
        /// matches their scheme.
        /// </summary>
        public override string ProcessType
        {
            get { return base.ProcessType + "+" + GetProcessDefaultScheme(); }
        }

        #region - sérialisation du message

        [XmlElement("TargetDirectory")]
        public string TargetDirectory
        {
            get { return this._TargetDirectory; }
            set { this._TargetDirectory = value; }
        }

        [XmlElement("recipients")]
		public string[] Recipients
		{
			get { return _MsgBaseElements.Recipients; }
			set { _MsgBaseElements.Recipients = value; }
		}

		[XmlElement("bounce")]
		public int BouncingNo
		{
			get { return _BouncingNo; }
			set { _BouncingNo = value; }
		}

		[XmlElement("system-from")]
		public string SystemName
		{
			get { return _SystemName; }
			set { _SystemName = value; }
		}

		[XmlElement("sender-profil")]
		public string Sender
		{
			get { return _Sender; }
			set { _Sender = value; }
		}

		[XmlElement("sender-name")]
		public string SenderName
		{
			get { return _SenderName; }
			set { _SenderName = value; }
		}

		[XmlElement("msg-subject")]
		public string Subject
		{
			get { return _MsgBaseElements.Subject; }
			set { _MsgBaseElements.Subject = value; }
		}

		
		[XmlElement("msg-body-small")]
		public string SmallBody
		{
			get { return _MsgBaseElements.SmallBody; }
			set { _MsgBaseElements.SmallBody = value; }
		}

		[XmlElement("msg-body")]
		public string BigBody
		{
			get { return _MsgBaseElements.BigBody; }
			set { _MsgBaseElements.BigBody = value; }
		}

        /// <summary>
        /// With DefaultValue(null), XmlSerializer leaves the element out when no encoding is set.
        /// </summary>
        [XmlElement("content-encoding"), DefaultValue(null)]
        public System.Text.Encoding Encoding
        {
            get { return _MsgBaseElements.Encoding; }
            set { _MsgBaseElements.Encoding = value; }
        }

        /// <summary>
        /// With DefaultValue(true), the element is written only when the big body is not HTML.
        /// </summary>
        [XmlElement("bigbody-html"), DefaultValue(true)]
        public bool BigBodyIsHTML
        {
            get { return _MsgBaseElements.BigBodyIsHTML; }
            set { _MsgBaseElements.BigBodyIsHTML = value; }
        }

        [XmlElement("msg-priority")]
        public IMailPriorities Priority
        {
            get { return _MsgBaseElements.Priority; }
            set { _MsgBaseElements.Priority = value; }
        }

		[XmlElement("msg-adv")]
		public bool Advertising
		{
			get { return _MsgBaseElements.Advertising; }
			set { _MsgBaseElements.Advertising = value; }
		}


		/// <summary>
		/// The getter returns a new array, so editing it leaves the list unchanged. The setter
		/// replaces the whole list, and null gives an empty list.
		/// </summary>
		[XmlElement("attachments")]
		public UMessageAttachment[] Attachements
		{
			get { return _Attachments.ToArray(); }
			set
			{
				_Attachments = new List<UMessageAttachment>();
				if (value != null)
					_Attachments.AddRange(value);
			}
		}
		#endregion

        public void AddRecipients(string[] recipients)
        {
            _MsgBaseElements.AddRecipients(recipients);
        }

        public void AddRecipients(string recipients)
        {
            _MsgBaseElements.AddRecipients(recipients);
        }

        public void AddRecipient(string recipient)
        {
            _MsgBaseElements.AddRecipient(recipient);
        }

        /// <summary>
        /// Blank and null entries are skipped before the scheme test, so they never appear in the
        /// result.
        /// </summary>
        public string[] ExtractRecipientsWithScheme(string scheme)
        {
            List<string> rm = new List<string>();
            foreach (string s in _MsgBaseElements.Recipients)
            {
                if (s != null && s.Trim() != "" && UMessageModele.GetScheme(s) == scheme)
                    rm.Add(s);
            }
            return rm.ToArray();
        }

        /// <summary>
        /// Keeps every recipient whose scheme differs and returns true if at least one was dropped.
        /// Example: [imsg:a, ftp:b] with "imsg" leaves [ftp:b] and returns true.
        /// </summary>
        public bool RemoveRecipientsWithScheme(string scheme)
        {
            List<string> rm = new List<string>();
            string[] oldRecipients = _MsgBaseElements.Recipients;
            foreach (string s in oldRecipients)
            {
                if (UMessageModele.GetScheme(s) == scheme)
                    continue;
                rm.Add(s);
            }
            _MsgBaseElements.Recipients = rm.ToArray();
            return (rm.Count != oldRecipients.Length);
        }

        /// <summary>
        /// Uses ordinal string equality, so case matters and every duplicate of the address is
        /// removed. Returns true if anything was removed.
        /// </summary>
        public bool RemoveRecipient(string recipientToRemove)
        {
            List<string> rm = new List<string>();
            string[] oldRecipients = _MsgBaseElements.Recipients;
            foreach (string s in oldRecipients)
            {
                if (s == recipientToRemove)
                    continue;
                rm.Add(s);
            }
            _MsgBaseElements.Recipients = rm.ToArray();
            return (rm.Count != oldRecipients.Length);
        }


		#region Attachments

        /// <summary>
        /// A null attachment is ignored. Use_Default follows the model's ZipAttachement flag, and a
        /// non-zippable attachment is never zipped. Example: with AttachmentName "report",
        /// extension ".csv" and zipping on, an AutoName attachment is named "report.csv" and stored
        /// as "report.csv.zip".
        /// </summary>
        public void AddAttachment(UMessageAttachment attachment, string extension = "", UMessageAttachmentZipMethod zipMethod = UMessageAttachmentZipMethod.Use_Default, Balise[] balises = null)
		{
			if (zipMethod == UMessageAttachmentZipMethod.Use_Default)
				zipMethod = _MsgBaseElements.ZipAttachement ? UMessageAttachmentZipMethod.Zip : UMessageAttachmentZipMethod.No_zip;

			if (attachment != null)
			{
				// The model-wide attachment name replaces the attachment's own name only for
				// AutoName attachments and only when that name is non-empty. The content type is
				// detected again from the new name.
				if (attachment.AutoName && _MsgBaseElements.AttachmentName != null && _MsgBaseElements.AttachmentName != "")
				{
					attachment.Name = _MsgBaseElements.AttachmentName;
					if (extension != "" && !attachment.Name.EndsWith(extension))
						attachment.Name += extension;
					attachment.ContentType = attachment.AutodetectContentType();
				}
				else if (extension != "")
				{
					if (!attachment.Name.EndsWith(extension))
						attachment.Name += extension;
					attachment.ContentType = attachment.AutodetectContentType();
				}

                // Each Balise replaces its literal "{Name}" in the attachment name,
                // case-sensitively, before the name is used for zipping. ResolveBalises runs on
                // names later, in _PrepareSending.
                if(balises!=null)
                    foreach (Balise b in balises)
				    {
                        attachment.Name = attachment.Name.Replace("{" + b.Name + "}", b.Value);
				    }

				
				if(!attachment.IsZippable)
                    zipMethod = UMessageAttachmentZipMethod.No_zip;
				if (zipMethod == UMessageAttachmentZipMethod.Zip)
				{
                    // The zip is written to a new temp file that the zip attachment then refers
                    // to, or deleted when zipping fails; the original data file is deleted only
                    // if DeleteAfterSent is set, even when zipping fails.
                    string tmpName = Path.GetTempFileName();
					try
					{
                        using (Stream strm = File.Open(tmpName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                        using (ZipSecurizedArchive z = new ZipSecurizedArchive(strm))
                        {
                            z.Password = null;
                            z.AddFile(attachment.DataFilename, attachment.Name);
                        }
						
						_Attachments.Add(UMessageAttachment.CreateFromFile(tmpName, attachment.Name + ".zip", "application/zip", true));
					}
					catch
					{
						File.Delete(tmpName);
						throw;
					}
					finally
					{
						if (attachment.DeleteAfterSent)
							File.Delete(attachment.DataFilename);
					}

				}
				else
					_Attachments.Add(attachment);
			}
		}
		#endregion

        /// <summary>
        /// Throws when there are no recipients. The returned copy is rebuilt from this message's
        /// XML with placeholders resolved. ResolveBalises is called on this instance, so
        /// BaliseGetValue handlers attached here are the ones used, because the event is not
        /// carried in the XML.
        /// </summary>
        private UMessage _PrepareSending(ContexteMetier ctx, string systemName)
        {
            if (_MsgBaseElements.Recipients.Length == 0)
                throw new Exception(LoadPack.Translate("Aucun destinataire n'a été précisé"));
            
            UMessage work = (UMessage)UMessage.LoadFromXML(ToXml());
            work.Subject = ResolveBalises(ctx, Subject);
            work.SmallBody = ResolveBalises(ctx, SmallBody);
            work.BigBody = ResolveBalises(ctx, BigBody);
            
            // The XML copy still lists the original attachment paths, so they are replaced by
            // spool copies with unique "spool/umessage/<guid>" names. Cleanup later deletes those
            // names under the daemon zone path.
            work._Attachments.Clear();
            foreach (UMessageAttachment att in _Attachments)
            {
                UMessageAttachment copy = att.Clone();
                copy.Name = ResolveBalises(ctx, copy.Name);
                copy.DataFilename = "spool/umessage/" + Guid.NewGuid().ToString();

                ctx.SendFilesToReplicateur(att.DataFilename, copy.DataFilename);
                work.AddAttachment(copy);
                // The source file is deleted once its transfer call returns, so an attachment
                // marked DeleteAfterSent can be prepared only once.
                if (copy.DeleteAfterSent)
                    File.Delete(att.DataFilename);
            }

            if (systemName != null && systemName != "")
            {
                string systemNameLower = systemName.ToLower();
                if (systemNameLower == "{{mag}}")
                {
                    new SQLDirectReader(ctx.Pool, string.Format("SELECT nom, mail1 FROM magasin WHERE no_magasin = {0}", ctx.RepNoMagasin))
                        .OnData((r, result) =>
                        {
                            while (result.DataReader.Read())
                            {
                                string name = result.DataReader.GetString(0).ToUpper();
                                string mail = result.DataReader.GetString(1).ToLower();
                                systemName = name;
                                if (mail != null && mail != "")
                                    systemName += " <" + mail + ">";
                            }
                        })
                        .Execute(ctx.ProgressTraitment);
                }

                // A non-empty system name marks the copy as system-sent. Failure reports then go
                // to system-alert profiles instead of _Sender, and _ProceedToSend stores no sent
                // copy.
                work._SystemName = systemName;
                work._SenderName = systemName;
            }
            else
            {
                // Without a system name the copy is sent as the current user: the profile number
                // receives failure reports and the username becomes the sender name.
                work._Sender = ctx.UserParams.No_Profil;
                work._SenderName = ctx.UserParams.Username;
            }

            return work;
        }

        /// <summary>
        /// Only the prepared copy is queued. This instance keeps its unresolved placeholders and
        /// original attachments, except files already deleted for DeleteAfterSent.
        /// </summary>
        public void Send(ContexteMetier ctx, string systemName = null)
        {
            UMessage work = this._PrepareSending(ctx, systemName);
            ctx.EnqueueWork(work);
		}

        public static Exception ConvertBouncesToException(IEnumerable<Bouncing> bouncingList)
		{
			StringBuilder mex = new StringBuilder();
            mex.AppendLine(LoadPack.Translate("Une erreur s'est produite lors de l'envoi des données. Elles n'ont pas pu être intégralement être délivrées. "));
			foreach (UMessage.Bouncing b in bouncingList)
			{
				StringBuilder addrs = new StringBuilder();
				foreach (string a in b.Address)
				{
					if (addrs.Length > 0)
						addrs.Append(", ");
					addrs.Append(a);
				}
				mex.Append("@");
				mex.Append(addrs.ToString());
				mex.Append(" : ");
				mex.Append(b.Error);
				mex.Append(" ; ");
			}
            return new Exception(mex.ToString());
		}

        /// <summary>
        /// Delivers on the caller's thread. The returned array holds only retryable bounces,
        /// because permanent ones were already reported by _ProceedToSend. Nothing is re-enqueued
        /// here; the caller decides, or gets an exception when throwExceptionOnBouncing is set.
        /// </summary>
        public UMessage.Bouncing[] SendNow(ContexteReplicateur ctx, string systemName = null, bool cleanupOnSuccess = true, bool cleanupOnError = true, bool throwExceptionOnBouncing = false)
        {
            UMessage work = this._PrepareSending(ctx, systemName);
            UMessage.Bouncing[] bouncingList = work._ProceedToSend(ctx.Daemon, ctx.ProgressTraitment, ctx.SqlConnection, cleanupOnSuccess, cleanupOnError);
            if (bouncingList != null && bouncingList.Length > 0 && throwExceptionOnBouncing)
                throw UMessage.ConvertBouncesToException(bouncingList);
            return bouncingList;
        }

        /// <summary>
        /// "imsg" recipients are delivered right when the work is enqueued, and any bounce from
        /// them is thrown. If imsg is the only scheme, attachments are cleaned and false is
        /// returned without calling the base. Otherwise the imsg recipients are removed so the
        /// queued run handles only the other schemes.
        /// </summary>
        public override bool OnEnqueue(ProgressTraitment traitment, IDbConnection sqlConnection, VNWDaemon daemon)
        {
            var replicationDaemon = daemon as ReplicationDaemon;
            HashSet<String> schemes = this._MsgBaseElements.GetSchemes();
            string imsgScheme = "imsg";
            if (schemes.Contains(imsgScheme))
            {
                var myProc = UMessageModele.GetSchemeHandler(imsgScheme) as UMessageProcessor;
                if(myProc!=null)
                {
                    using (logger.LogProcess dolog = traitment.Logs.Do("Envoi par {0}",imsgScheme))
                    {
                        List<Bouncing> msgs = new List<Bouncing>();
                        myProc.Process(traitment, sqlConnection, replicationDaemon, this, this.ExtractRecipientsWithScheme(imsgScheme), msgs);
                        if (msgs.Count > 0)
                            throw UMessage.ConvertBouncesToException(msgs);
                    }
                }
                else
                    throw new NotSupportedException(LoadPack.StringFormat("Le système d'envoi de message ne sait pas gérer les adresses de type imsg"));

                // The set contains imsg, so a count of 1 means no other scheme is left.
                if (schemes.Count == 1)
                {
                    // on sait gérer complètement le message donc on le dépile
                    this.Cleanup(replicationDaemon);
                    return false;
                }

                // sinon on enlève ce scheme et on passe aux autres
                this.RemoveRecipientsWithScheme(imsgScheme);
            }
            return base.OnEnqueue(traitment, sqlConnection, daemon);
        }

        public override string GetWorkTitle()
        {
            return(this.ToString());
        }

        public override string ToString()
        {
            return LoadPack.StringFormat("Message unifié '{0}'", this.Subject);
        }

		/// <summary>
		/// Tells the sender, or the system-alert profiles for system-sent messages, that delivery
		/// is delayed. The announced delay is BouncingTimeWait(BouncingNo + 1), e.g. 10 minutes
		/// when BouncingNo is 0. Nothing is sent if the list is empty.
		/// </summary>
		private void _SendBounceNotice(ReplicationDaemon parentDaemon, ProgressTraitment workingTraitment, IDbConnection sqlConnection, IEnumerable<UMessage.Bouncing> bouncingList)
		{
			if (bouncingList != null)
			{
				using (DisposableContexteReplicateur ctx =
					DisposableContexteReplicateur.Init(workingTraitment, parentDaemon, null, sqlConnection))
				{
                    MetierMsg m = new MetierMsg("Polaris", LoadPack.Translate("Problème temporaire d'envoi"));
					if (_SystemName != null && _SystemName != "")
                        m.AddDestinataireNos(MetierMsg.GetProfilsForSystemAlert(ctx, TypeInfoSyst.SystemAlerts, new List<string>()));
					else
						m.AddDestinataireNos(_Sender);

                    m.AppendSalutation(LoadPack.Translate("Bonjour,"));
                    m.AppendLine(LoadPack.StringFormat("Vous recevez ce message pour vous avertir que l'envoi de {0} n'a pas pu être immédiatement effectué. Vous trouverez le détail des erreurs ci-dessous.", this.ToString()));
                    m.AppendLine(LoadPack.StringFormat("Note : ces erreurs étant considérées comme temporaires, le système tentera de renvoyer votre message dans {0}.", LoadPack.FormatDuration(this.BouncingTimeWait(this.BouncingNo + 1))));
					
                    // Each bounce becomes one HTML list item with the joined addresses and the
                    // error text.
                    m.Append("<ul>");
					int errCount = 0;
					foreach (Bouncing b in bouncingList)
					{
						StringBuilder addrs = new StringBuilder();
						foreach (string a in b.Address)
						{
							if (addrs.Length > 0)
								addrs.Append(", ");
							addrs.Append(a);
						}
						m.Append("<li>");
                        m.Append(LoadPack.StringFormat("Le message n'a pas pu être remis immédiatement à {0} pour la raison suivante : ", addrs.ToString()));
						m.Append("<br/>");
						m.Append(b.Error);
						m.Append("</li>");
						errCount++;
					}
					m.Append("</ul>");
                    m.AppendSignature(LoadPack.Translate("Système d'envoi de Polaris"));
					if (errCount > 0)
						m.Send(ctx);
				}
			}
		}

		/// <summary>
		/// Same recipients and layout as _SendBounceNotice, but it reports permanent failures and
		/// names no retry delay.
		/// </summary>
		private void _SendError(ReplicationDaemon parentDaemon, ProgressTraitment workingTraitment, IDbConnection sqlConnection, IEnumerable<UMessage.Bouncing> bouncingList)
		{
			if (bouncingList != null)
			{
				using (DisposableContexteReplicateur ctx =
					DisposableContexteReplicateur.Init(workingTraitment, parentDaemon, null, sqlConnection))
				{
                    MetierMsg m = new MetierMsg("Polaris", LoadPack.Translate("Erreur d'envoi"));
					if (_SystemName != null && _SystemName != "")
                        m.AddDestinataireNos(MetierMsg.GetProfilsForSystemAlert(ctx, TypeInfoSyst.SystemAlerts, new List<string>()));
					else
						m.AddDestinataireNos(_Sender);

                    m.AppendSalutation(LoadPack.Translate("Bonjour,"));
                    m.AppendLine(LoadPack.StringFormat("Vous recevez ce message pour vous avertir que l'envoi de {0} n'a pas pu être intégralement effectué. Vous trouverez le détail des erreurs ci-dessous.", this.ToString()));
					
                    m.Append("<ul>");
					int errCount = 0;
					foreach (Bouncing b in bouncingList)
					{
						StringBuilder addrs = new StringBuilder();
						foreach (string a in b.Address)
						{
							if (addrs.Length > 0)
								addrs.Append(", ");
							addrs.Append(a);
						}
						m.Append("<li>");
                        m.Append(LoadPack.StringFormat("Le message n'a pas été remis à {0} pour la raison suivante : ", addrs.ToString()));
						m.Append("<br/>");
						m.Append(b.Error);
						m.Append("</li>");
						errCount++;
					}
					m.Append("</ul>");
                    m.AppendSignature(LoadPack.Translate("Système d'envoi de Polaris"));
					if (errCount > 0)
						m.Send(ctx);
				}
			}
		}

		/// <summary>
		/// Delay before retry number bouncingNo: 1→10 min, 2→30 min, 3→1 h, 4→3 h, 5→12 h. Any
		/// other value, including 0, 6 and above, or negatives, gives one day.
		/// </summary>
		public TimeSpan BouncingTimeWait(int bouncingNo)
		{
			switch (bouncingNo)
            {
                case 1: return new TimeSpan(0, 10, 0); // 10min
                case 2: return new TimeSpan(0, 30, 0); // 30min
                case 3: return new TimeSpan(1, 00, 0); // 1h
                case 4: return new TimeSpan(3, 00, 0); // 3h
                case 5: return new TimeSpan(12, 0, 0); // 12h
                default: return new TimeSpan(1, 0, 0, 0); // 1j
			}
		}

		/// <summary>
		/// Returns false only when a retry copy was queued. It returns true when no addresses
		/// bounced, or when retries are exhausted or could not be queued and the error report went
		/// out. Run cleans attachments only on true, so the spool files survive for the retry copy.
		/// </summary>
		public bool SendBounces(IEnumerable<Bouncing> bounceList, ReplicationDaemon parentDaemon, ProgressTraitment workingTraitment)
		{
			StringBuilder addrs = new StringBuilder();
			foreach (Bouncing b in bounceList)
				foreach (string a in b.Address)
				{
					if (addrs.Length > 0)
						addrs.Append("; ");
					addrs.Append(a);
				}

			if (addrs.Length == 0)
				return true;

			workingTraitment.Logs.Warning("Erreur d'envoi pour {0}", addrs);

			workingTraitment.Logs.DoStep("envoi des erreurs");
			// envoi des erreurs (dont les vrais beffes)
			int bouncingMaximalTry = 6; // représente tout les interval de wait de BouncingTimeWait

			// Example: a first failure at _BouncingNo 0 queues a copy with BouncingNo 1 due in 10
			// minutes. A failure at 6 queues number 7 due in a day. A failure at 7 skips this
			// block and reports the error, so a message gets at most seven retries.
			if (_BouncingNo <= bouncingMaximalTry)
			{
				try
				{
					// The retry copy is addressed only to the bounced addresses, joined with "; ".
					// It keeps the same attachment file names, which is why they must not be
					// cleaned yet.
					UMessage work = (UMessage)UMessage.LoadFromXMLWithError(ToXml());
					work._MsgBaseElements.Recipients = new string[] { };
					work.AddRecipients(addrs.ToString());
					work.BouncingNo++;
					using (DisposableContexteReplicateur ctx = DisposableContexteReplicateur.Init(workingTraitment, parentDaemon, null))
					{
						ctx.EnqueueWork(work, DateTime.UtcNow.Add(BouncingTimeWait(work.BouncingNo)));
					}
				}
				catch
				{
                    // Any failure while building or queuing the retry counts as exhausting the
                    // retries, so the check below sends the error report instead.
                    _BouncingNo = bouncingMaximalTry + 1;
				}

			}
            if (_BouncingNo > bouncingMaximalTry)
			{
				_SendError(parentDaemon, workingTraitment, null, bounceList);
				return true;
			}

			return false;
		}

        #region -- vers le système est boss
        /// <summary>
        /// Recipients whose scheme cannot be parsed become permanent bounces. Each scheme group is
        /// then passed to its processor, which may add its own bounces, possibly retryable. A
        /// missing handler or an exception bounces the whole group permanently. Afterwards
        /// permanent bounces are reported, retryable ones get a delay notice, and only the
        /// retryable ones are returned.
        /// </summary>
        private UMessage.Bouncing[] _ProceedToSend(ReplicationDaemon parentDaemon, ProgressTraitment workingTraitment, IDbConnection sqlConnection, bool cleanupOnSuccess, bool cleanupOnError)
        {
            Dictionary<String, List<string>> recipientByScheme = new Dictionary<string, List<string>>();
            List<Bouncing> bounceList = new List<UMessage.Bouncing>();
            using (logger.LogProcess dolog = workingTraitment.Logs.Do("Envoi par message universel"))
            {
                workingTraitment.Logs.DoStep("initialisation");
                foreach (string destina in _MsgBaseElements.Recipients)
                {
                    try
                    {
                        var myScheme = UMessageModele.GetScheme(destina);
                        if (!recipientByScheme.ContainsKey(myScheme))
                        {
                            recipientByScheme.Add(myScheme, new List<string>());
                        }

                        recipientByScheme[myScheme].Add(destina);
                        
                    }
                    catch (Exception ex)
                    {
                        bounceList.Add(new Bouncing(ex, destina, false));
                    }
                }

                workingTraitment.Logs.DoStep("envoi");
                // boucle sur le type d'envoi
                foreach (var sendingByScheme in recipientByScheme)
                {
                    try
                    {
                        var myProc = UMessageModele.GetSchemeHandler(sendingByScheme.Key) as UMessageProcessor;
                        if (myProc != null)
                        {
                            using (logger.LogProcess schemeLog = workingTraitment.Logs.Do("Envoi par {0}", sendingByScheme.Key))
                            {
                                myProc.Process(workingTraitment, sqlConnection, parentDaemon, this, sendingByScheme.Value, bounceList);
                            }
                        }
                        else
                            throw new NotSupportedException(LoadPack.StringFormat("Le système d'envoi de message ne sait pas gérer les adresses de type {0}", sendingByScheme.Key));
                    }
                    catch (NotSupportedException nie)
                    {
                        bounceList.Add(new Bouncing(nie, sendingByScheme.Value.ToArray(), false));
                    }
                    catch (Exception ex)
                    {
                        bounceList.Add(new Bouncing(ex, sendingByScheme.Value.ToArray(), false));
                    }
                }

                // Only user-sent messages on their first attempt are stored, so retries do not
                // create duplicate sent entries. A storage failure is only logged and does not
                // affect delivery.
                if ((this._SystemName == null || this._SystemName == "")&& this._BouncingNo == 0)
                {
                    // 4. - stocke le message dans la session
                    using (logger.LogProcess storeLog = workingTraitment.Logs.Do("Stockage du message dans éléments envoyés"))
                    {
                        try
                        {
                            using (DisposableContexteReplicateur ctx = DisposableContexteReplicateur.Init(workingTraitment, parentDaemon, null, sqlConnection))
                            {
                                MetierMsg mess = new MetierMsg(_SenderName, Subject);
                                // When both bodies are set, the stored body is the big body, two
                                // HTML line breaks, then the small body.
                                if (SmallBody != "" && BigBody != "")
                                    mess.MessageBody = BigBody + "<br/><br/>" + SmallBody;
                                else if (BigBody != "")
                                    mess.MessageBody = BigBody;
                                else
                                    mess.MessageBody = SmallBody;

                                mess.AddDestinataires(_MsgBaseElements.GetRecipients());
                                mess.StoreSent(ctx, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            workingTraitment.Logs.Warning(ex);
                        }
                    }
                }
            }

            // envoi des messages d'erreurs
            if (bounceList.Count > 0)
            {
                List<Bouncing> errs = new List<UMessage.Bouncing>();
                List<Bouncing> retryErrs = new List<UMessage.Bouncing>();
                foreach (Bouncing b in bounceList)
                {
                    if (b.Retry)
                    {
                        retryErrs.Add(b);
                    }
                    else
                    {
                        errs.Add(b);
                    }
                }

                if (retryErrs.Count > 0)
                    this._SendBounceNotice(parentDaemon, workingTraitment, sqlConnection, retryErrs);

                if (errs.Count > 0)
                    this._SendError(parentDaemon, workingTraitment, sqlConnection, errs);

                // From here on only retryable bounces count. A run with only permanent failures is
                // therefore treated as successful for cleanup and returns an empty array.
                bounceList = retryErrs;
            }

            // 6. - nettoyage
            if (   (cleanupOnSuccess && bounceList.Count == 0)
                || (cleanupOnError && bounceList.Count > 0))
                this.Cleanup(parentDaemon);

            return bounceList.ToArray();
        }

        /// <summary>
        /// Deletes each attachment file found at zone path + separator + DataFilename. Example:
        /// zone "/zone/" and "spool/umessage/&lt;guid&gt;" give
        /// "/zone/spool/umessage/&lt;guid&gt;", because trimming stops a doubled separator.
        /// </summary>
        public void Cleanup(ReplicationDaemon parentDaemon)
        {
            if (this._Attachments != null)
                foreach (UMessageAttachment att in this._Attachments)
                    if (System.IO.File.Exists(parentDaemon.Config.ZonePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + att.DataFilename))
                        System.IO.File.Delete(parentDaemon.Config.ZonePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + att.DataFilename);
        }

		/// <summary>
		/// Daemon entry point. Attachments are kept on error so SendBounces can reuse them for the
		/// retry copy, and they are removed only when SendBounces reports nothing left to retry. No
		/// SQL connection is passed, so each step opens its own context.
		/// </summary>
		public override void Run(ProgressTraitment workingTraitment, VNWDaemon parentDaemon, DateTime ExecutionDate)
		{
			var replicationDaemon = parentDaemon as ReplicationDaemon;
            if (this.SendBounces(this._ProceedToSend(replicationDaemon, workingTraitment, null, true, false), replicationDaemon, workingTraitment))
            {
                this.Cleanup(replicationDaemon);
            }
		}
        #endregion

        #region - système de balises -
        
        /// <summary>
        /// Name/value pair used by AddAttachment to replace literal "{Name}" markers in attachment
        /// names.
        /// </summary>
        public class Balise
		{
			public readonly string Name;
			public readonly string Value;
			public Balise(string name, string value)
			{
				Name = name;
				Value = value;
			}
		}

		/// <summary>
		/// Passed to BaliseGetValue handlers for names that are not built in. A handler sets Value,
		/// and a value left null keeps the placeholder text unchanged.
		/// </summary>
		public class BaliseGetValueEventArgs
		{
			public readonly string BaliseName;
			public string Value;

			internal BaliseGetValueEventArgs(string baliseName)
			{
				BaliseName = baliseName;
			}
		};

		public delegate void BaliseGetValueEventHandler(BaliseGetValueEventArgs balise);
		public event BaliseGetValueEventHandler BaliseGetValue;

		/// <summary>
		/// Finds "{name}" tokens made of letters, digits, "_" or "-". Names are lowercased for
		/// lookup, so "{Y}" and "{y}" match the same case. Built-in names give the licence or parts
		/// of the current local time, and other names go to BaliseGetValue. Example: in month 3
		/// "{m}" becomes "03", and on day 45 of the year "{ja}" becomes "045".
		/// </summary>
		private string ResolveBalises(ContexteMetier ctx, string text)
		{
			StringBuilder rst = new StringBuilder(text);
			Regex exp = new Regex(@"\{(?<balise>[a-zA-Z0-9_-]+)\}",
				RegexOptions.IgnoreCase | RegexOptions.Compiled);
			MatchCollection matches = exp.Matches(text);

			foreach (Match m in matches)
			{
				BaliseGetValueEventArgs args = new BaliseGetValueEventArgs(m.Groups["balise"].Value.ToLower().Trim());
				if (args.Value == null)
				{
                    DateTime now = DateTime.Now;
					switch (args.BaliseName)
					{
						case "licence":
							args.Value = ctx.UserParams.Licence.LicenceID;
							break;
						case "licence-name":
							args.Value = ctx.UserParams.Licence.Name;
							break;
						case "y":
							args.Value = now.Year.ToString();
							break;
						case "y2":
							args.Value = now.Year.ToString().Substring(2);
							break;
						case "m":
							args.Value = string.Format("{0:00}", now.Month);
							break;
						case "d":
							args.Value = string.Format("{0:00}", now.Day);
							break;
						case "j":
							// DayOfWeek counts from Sunday as 0, so this yields "00" to "06".
							args.Value = string.Format("{0:00}", (int)now.DayOfWeek);
							break;
						case "ja":
							args.Value = string.Format("{0:000}", now.DayOfYear);
							break;
						case "h":
							args.Value = string.Format("{0:00}", now.Hour);
							break;
						case "i":
							args.Value = string.Format("{0:00}", now.Minute);
							break;
						case "s":
							args.Value = string.Format("{0:00}", now.Second);
							break;
						default:
							if (this.BaliseGetValue != null)
								BaliseGetValue(args);
							break;
					}
				}

                // Replaces the token as written, in its original case, and StringBuilder.Replace
                // changes every occurrence. A repeated token is simply looked up again with the
                // same result.
                if (args.Value != null)
                    rst.Replace(@"{" + m.Groups["balise"].Value + @"}", args.Value);
			}

			return rst.ToString();
		}
		#endregion

		public static string ConvertHtmlMsg(string message)
		{
			// <br>, <br/> and </p> become line breaks, every other tag is removed, and entities are
			// decoded afterwards.
			Regex tagExp = new Regex(@"(\<[^\>]+\>)", RegexOptions.Compiled);
			message = tagExp.Replace(message, new MatchEvaluator(
				delegate(Match match)
				{
					string val = match.Groups[0].Value;
					// Only these exact lowercase forms give a line break. "<BR>" or "<br />" is
					// removed without one.
					if (val == "<br>" || val == "<br/>" || val == "</p>")
						return (Environment.NewLine);
					return (string.Empty);
				}));

			return HttpUtility.HtmlDecode(message);

		}
	} 
}
