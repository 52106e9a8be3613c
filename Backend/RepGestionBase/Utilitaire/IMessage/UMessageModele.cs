using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using RepGestionBase.Utilitaire.IMail;
using TemplateObjet;

namespace RepGestionBase.Utilitaire.IMessage
{
    /// <summary>
    /// The core of a message: recipients, subject, short body (as for an SMS), body, and the
    /// template's attachment settings. It also keeps the channels (schemes) messages go through:
    /// a recipient belongs to the first registered channel that matches it.
    /// </summary>
    public class UMessageModele : SerializableXml<UMessageModele>
    {
        private static readonly List<UMessageHandler> _Handlers = new List<UMessageHandler>();

        public string[] Recipients { get; set; } = new string[0];

        public string Subject { get; set; } = "";

        public string SmallBody { get; set; } = "";

        public string BigBody { get; set; } = "";

        [XmlIgnore]
        public Encoding Encoding { get; set; }

        public bool BigBodyIsHTML { get; set; } = true;

        public IMailPriorities Priority { get; set; }

        public bool Advertising { get; set; }

        /// <summary>
        /// Attachments go zipped unless told otherwise.
        /// </summary>
        public bool ZipAttachement { get; set; }

        /// <summary>
        /// The name attachments marked AutoName take.
        /// </summary>
        public string AttachmentName { get; set; }

        public void AddRecipients(string[] recipients)
        {
            foreach (var recipient in recipients)
                AddRecipient(recipient);
        }

        /// <summary>
        /// Adds the recipients of a list separated by ';'.
        /// </summary>
        public void AddRecipients(string recipients)
        {
            AddRecipients(recipients.Split(';').Select(r => r.Trim()).Where(r => r != "").ToArray());
        }

        public void AddRecipient(string recipient)
        {
            Recipients = Recipients.Concat(new[] { recipient }).ToArray();
        }

        public string[] GetRecipients()
        {
            return Recipients;
        }

        public HashSet<string> GetSchemes()
        {
            return new HashSet<string>(Recipients.Select(GetScheme));
        }

        /// <summary>
        /// A copy of the template described by the XML.
        /// </summary>
        public new UMessageModele LoadFromXML(string xml)
        {
            return SerializableXml<UMessageModele>.LoadFromXML(xml);
        }

        /// <summary>
        /// Registers a channel under its ID; one already there stays unless forced out.
        /// </summary>
        public static bool RegisterScheme(UMessageHandler handler, bool force)
        {
            lock (_Handlers)
            {
                int index = _Handlers.FindIndex(h => h.ID == handler.ID);
                if (index < 0)
                    _Handlers.Add(handler);
                else if (force)
                    _Handlers[index] = handler;
                else
                    return false;
                return true;
            }
        }

        /// <summary>
        /// The ID of the channel the recipient belongs to; "" when none serves it.
        /// </summary>
        public static string GetScheme(string recipient)
        {
            if (string.IsNullOrWhiteSpace(recipient))
                return "";
            lock (_Handlers)
                return _Handlers.FirstOrDefault(h => h.Match(recipient))?.ID ?? "";
        }

        public static UMessageHandler GetSchemeHandler(string scheme)
        {
            lock (_Handlers)
                return _Handlers.FirstOrDefault(h => h.ID == scheme);
        }
    }
}
