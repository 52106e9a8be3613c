using System.Collections.Generic;
using System.Linq;
using System.Text;
using RepCommon;
using RepMetier;
using RepMetier.CMetier;

namespace RepGestionBase.Metier
{
    /// <summary>
    /// An internal message (table imessage), delivered to the mailboxes of profiles
    /// (imessage_profil), or kept as the sent copy of its sender; it may carry rows of other
    /// tables linked to it, such as its attachments.
    /// </summary>
    public class MetierMsg : CMetier
    {
        private TClassTable _Message;
        private readonly StringBuilder _Body = new StringBuilder();
        private readonly List<string> _Destinataires = new List<string>();

        public MetierMsg(string fromName, string subject)
        {
            _Message["expediteur"] = fromName ?? "";
            _Message["sujet"] = subject ?? "";
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _Message = new TClassTable(Parent, new TRefTable("imessage"), ContexteCMetier);
            new TClassTables(_Message, new TRefTable("imessage_profil"));
            return new[] { _Message };
        }

        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }

        /// <summary>
        /// The HTML body.
        /// </summary>
        public string MessageBody
        {
            get { return _Body.ToString(); }
            set { _Body.Clear().Append(value); }
        }

        public void AppendSalutation(string text)
        {
            _Body.Append("<p>").Append(text).Append("</p>");
        }

        public void AppendLine(string text)
        {
            _Body.Append(text).Append("<br/>");
        }

        public void Append(string text)
        {
            _Body.Append(text);
        }

        public void AppendSignature(string text)
        {
            _Body.Append("<p>").Append(text).Append("</p>");
        }

        /// <summary>
        /// The addresses the message went to, as its sender sees them.
        /// </summary>
        public void AddDestinataires(IEnumerable<string> adresses)
        {
            _Destinataires.AddRange(adresses);
        }

        /// <summary>
        /// Delivers the message to these profiles; an empty number is nobody.
        /// </summary>
        public void AddDestinataireNos(params string[] nos)
        {
            foreach (var no in nos.Where(n => !string.IsNullOrEmpty(n)))
                _Message.GetTables("imessage_profil").AddNewClassTable()["no_profil"] = long.Parse(no);
        }

        /// <summary>
        /// Adds to the list the profiles that receive this kind of system information.
        /// </summary>
        public static string[] GetProfilsForSystemAlert(ContexteMetier ctx, TypeInfoSyst type, List<string> profils)
        {
            profils.AddRange(ctx.SqlQueryListInt64("SELECT no_profil FROM profil WHERE alertes").Select(n => n.ToString()));
            return profils.ToArray();
        }

        /// <summary>
        /// A row of the table linked to the message, such as an attachment; champs go to the
        /// table's EvAddNewClassTable.
        /// </summary>
        public TClassTable AddPieceJointe(TRefTable lien, params object[] champs)
        {
            var rows = _Message.GetTables(lien.TableName) ?? new TClassTables(_Message, lien);
            return rows.AddNewClassTable(champs);
        }

        /// <summary>
        /// Delivers the message to the mailboxes of its profiles.
        /// </summary>
        public void Send(ContexteMetier ctx)
        {
            _Message["corps"] = MessageBody;
            _Message["destinataires"] = string.Join("; ", _Destinataires);
            Save(ctx);
        }

        /// <summary>
        /// Keeps the message in its sender's sent items, marked read or not.
        /// </summary>
        public void StoreSent(ContexteMetier ctx, bool lu)
        {
            _Message["envoye"] = true;
            _Message["lu"] = lu;
            _Message.GetTables("imessage_profil").Delete();
            Send(ctx);
        }
    }
}
