using System.Collections.Generic;
using TemplateObjet;

namespace NetworkLayer.Utilitaires.MailClients
{
    /// <summary>
    /// A client of a mailbox: list its mails, fetch one, delete one; deletions take effect on
    /// Disconnect.
    /// </summary>
    public interface IMailClient
    {
        void Connect(ProgressTraitment traitment, VNWURL url);

        IEnumerable<MailItem> ListMails(ProgressTraitment traitment);

        void RetrieveMail(ProgressTraitment traitment, MailItem mail);

        void Delete(ProgressTraitment traitment, MailItem mail);

        void Disconnect(ProgressTraitment traitment);
    }
}
