using MimeKit;

namespace NetworkLayer.Utilitaires.MailClients
{
    /// <summary>
    /// A mail of a mailbox: its headers, then, once retrieved, its content.
    /// </summary>
    public class MailItem
    {
        internal MailItem(int index, HeaderList headers)
        {
            Index = index;
            Headers = headers;
        }

        internal int Index { get; }

        internal HeaderList Headers { get; }

        internal MimeMessage Message { get; set; }

        public string GetHeaderValue(string header, string defaultValue)
        {
            return Headers[header] ?? defaultValue;
        }

        /// <summary>
        /// The text of the retrieved mail.
        /// </summary>
        public string MessageBody => Message?.TextBody ?? Message?.HtmlBody ?? "";
    }
}
