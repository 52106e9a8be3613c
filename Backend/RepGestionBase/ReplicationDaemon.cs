using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IOLicence;
using LoadResources;
using logger;
using NetworkLayer.Comm;
using NetworkLayer.Utilitaires;
using RepCommon;
using RepGestionBase.Metier;
using RepGestionBase.Utilitaire.IMessage;
using RepGestionSQL;
using RepMetier;
using TemplateObjet;

namespace RepGestionBase
{
    /// <summary>
    /// The back-end service: at each round it takes in the works given to it (OnEnqueue), runs
    /// those that are due, then tells EvRound. The queue is table rep_queued_work: each work as
    /// XML with the time (UTC) it may run from; a work that fails stays there, failed. It also
    /// answers the queries sent to its query port.
    /// </summary>
    public class ReplicationDaemon : VNWDaemon
    {
        private readonly ContexteMetier _Ctx;
        private readonly Dictionary<string, Func<VNWPacket, string>> _QueryHandlers = new Dictionary<string, Func<VNWPacket, string>>();
        private TcpListener _Listener;

        public event Action<ReplicationDaemon> EvRound;

        public ReplicationDaemon(RepConfig config, ULog log)
        {
            Config = config;
            SqlPool = config.CreatePool();
            Environment = new RepEnvironment(this);
            Logs = new UnifiedTraitment(log, Path.Combine(config.ZonePath, "logs"));
            _Ctx = new ContexteMetier(config, new ProgressTraitment(Logs));
        }

        public RepConfig Config { get; }

        public SQLPool SqlPool { get; }

        public Licence Licence { get; } = new Licence();

        public RepEnvironment Environment { get; }

        public UnifiedTraitment Logs { get; }

        protected override void OnRound()
        {
            TakeNewWorks();
            RunDueWorks(DateTime.UtcNow);
            EvRound?.Invoke(this);
        }

        /// <summary>
        /// The handler answers the queries of the command with the text it returns.
        /// </summary>
        public void AddQueryHandler(string command, Func<VNWPacket, string> handler)
        {
            _QueryHandlers[command] = handler;
        }

        /// <summary>
        /// Answers, one after the other, the queries sent to 127.0.0.1 at the query port.
        /// </summary>
        public void Listen()
        {
            _Listener = new TcpListener(IPAddress.Loopback, Config.QueryPort);
            _Listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (var client = _Listener.AcceptTcpClient())
                        using (var stream = client.GetStream())
                        {
                            var query = VNWPacket.Read(stream);
                            string answer;
                            try
                            {
                                Func<VNWPacket, string> handler;
                                if (!_QueryHandlers.TryGetValue(query.Command, out handler))
                                    throw new NotSupportedException(LoadPack.StringFormat("Requête inconnue : {0}", query.Command));
                                answer = handler(query);
                            }
                            catch (Exception ex)
                            {
                                Logs.Error(ex, "Requête {0}", query.Command);
                                answer = "ERREUR " + ex.Message;
                            }
                            var data = Encoding.UTF8.GetBytes(answer ?? "");
                            stream.Write(data, 0, data.Length);
                        }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        protected override void OnStop()
        {
            _Listener?.Stop();
        }

        /// <summary>
        /// Shows the progression of a job; no screen is attached, so it goes to the log.
        /// </summary>
        public void PushProgression(ProgressTraitment traitment, string title, int percent)
        {
            Logs.Info("{0} : {1} %", title, percent);
        }

        /// <summary>
        /// Shows the progression of a job to the profile it was started from; here, in the log.
        /// </summary>
        public void PushProgression(ProgressTraitment traitment, string title, string noProfil, int percent)
        {
            Logs.Info("{0} : {1} % (profil {2})", title, percent, noProfil);
        }

        /// <summary>
        /// Sends an internal message to the profiles, with the files (the empty places of the
        /// array are skipped).
        /// </summary>
        /// <param name="label">the folder the messages are filed in; mailboxes have none here</param>
        public void SendUMessage(ContexteReplicateur ctx, string subject, string body, string[] recipients, string label, UMessageAttachment[] attachments, string senderName)
        {
            var message = new MetierMsg(senderName, subject) { MessageBody = body };
            message.AddDestinataireNos(recipients.Select(r => r.Trim()).ToArray());
            foreach (var attachment in attachments.Where(a => a != null))
            {
                var lien = message.AddPieceJointe(new TRefTable("piece_jointe_imessage"));
                lien["nom"] = attachment.Name;
                var pieceJointe = new TClassTable(lien, new TRefTable("piece_jointe"));
                pieceJointe["nom"] = attachment.Name;
                pieceJointe["data"] = File.ReadAllBytes(attachment.DataFilename);
            }
            message.Send(ctx);
        }

        /// <summary>
        /// Each new work is taken in: kept, as OnEnqueue left it, when OnEnqueue says so,
        /// otherwise dropped; a work whose OnEnqueue fails is dropped with an error in the log.
        /// </summary>
        internal void TakeNewWorks()
        {
            foreach (var row in _Ctx.ReadRows("SELECT no_rep_queued_work, xml FROM rep_queued_work WHERE NOT enqueued ORDER BY no_rep_queued_work"))
            {
                var no = row["no_rep_queued_work"];
                var keep = false;
                RepQueuedWork work = null;
                IDbConnection connection = SqlPool.GetConnection(null);
                try
                {
                    work = RepQueuedWork.LoadFromXMLWithError((string)row["xml"]);
                    keep = work.OnEnqueue(new ProgressTraitment(Logs), connection, this);
                }
                catch (Exception ex)
                {
                    Logs.Error("{0} refusé : {1}", work?.GetWorkTitle() ?? "travail n°" + no, ex.Message);
                }
                finally
                {
                    SqlPool.Delock(connection);
                }
                if (keep)
                    _Ctx.ExecuteNonQuery("UPDATE rep_queued_work SET enqueued = TRUE, xml = @p1 WHERE no_rep_queued_work = @p0", no, work.ToXml());
                else
                    _Ctx.ExecuteNonQuery("DELETE FROM rep_queued_work WHERE no_rep_queued_work = @p0", no);
            }
        }

        /// <summary>
        /// Runs, one after the other, the works due by the given time (UTC); each leaves the
        /// queue once run, or stays there marked failed.
        /// </summary>
        internal void RunDueWorks(DateTime until)
        {
            foreach (var row in _Ctx.ReadRows("SELECT no_rep_queued_work, xml, due FROM rep_queued_work WHERE enqueued AND NOT failed AND due <= @p0 ORDER BY due, no_rep_queued_work", until))
            {
                RepQueuedWork work = null;
                try
                {
                    work = RepQueuedWork.LoadFromXMLWithError((string)row["xml"]);
                    using (Logs.Do("{0}", work.GetWorkTitle()))
                        work.Run(new ProgressTraitment(Logs), this, (DateTime)row["due"]);
                    _Ctx.ExecuteNonQuery("DELETE FROM rep_queued_work WHERE no_rep_queued_work = @p0", row["no_rep_queued_work"]);
                }
                catch (Exception ex)
                {
                    Logs.Error("{0} en échec : {1}", work?.GetWorkTitle() ?? "travail n°" + row["no_rep_queued_work"], ex.Message);
                    _Ctx.ExecuteNonQuery("UPDATE rep_queued_work SET failed = TRUE WHERE no_rep_queued_work = @p0", row["no_rep_queued_work"]);
                }
            }
        }
    }
}
