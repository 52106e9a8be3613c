using System.Collections.Generic;
using System.Linq;
using MailKit.Net.Pop3;
using MailKit.Security;
using TemplateObjet;

namespace NetworkLayer.Utilitaires.MailClients
{
    /// <summary>
    /// A POP3 mailbox, pop3://user:password@host:port/ (port 110 by default), on MailKit.
    /// </summary>
    public class Pop3MailClient : IMailClient
    {
        private readonly Pop3Client _Client = new Pop3Client();

        public void Connect(ProgressTraitment traitment, VNWURL url)
        {
            _Client.Connect(url.Host, url.Port > 0 ? url.Port : 110, SecureSocketOptions.None, traitment.CreateCancelToken());
            _Client.Authenticate(url.User, url.Password, traitment.CreateCancelToken());
        }

        public IEnumerable<MailItem> ListMails(ProgressTraitment traitment)
        {
            return Enumerable.Range(0, _Client.Count).Select(i => new MailItem(i, _Client.GetMessageHeaders(i, traitment.CreateCancelToken()))).ToList();
        }

        public void RetrieveMail(ProgressTraitment traitment, MailItem mail)
        {
            mail.Message = _Client.GetMessage(mail.Index, traitment.CreateCancelToken());
        }

        public void Delete(ProgressTraitment traitment, MailItem mail)
        {
            _Client.DeleteMessage(mail.Index, traitment.CreateCancelToken());
        }

        public void Disconnect(ProgressTraitment traitment)
        {
            _Client.Disconnect(true, traitment.CreateCancelToken());
        }
    }
}
