using System;
using System.Data;
using IOLicence;
using logger;
using NetworkLayer.Comm;
using NetworkLayer.Utilitaires;
using RepCommon;
using RepGestionSQL;
using TemplateObjet;

namespace RepGestionBase
{
    /// <summary>
    /// The back-end service: at each round it takes in the works given to it (OnEnqueue), then
    /// runs those that are due. The queue is table rep_queued_work: each work as XML with the time
    /// (UTC) it may run from.
    /// </summary>
    public class ReplicationDaemon : VNWDaemon
    {
        private readonly ContexteMetier _Ctx;

        public ReplicationDaemon(RepConfig config, ULog log)
        {
            Config = config;
            SqlPool = config.CreatePool();
            Environment = new RepEnvironment(this);
            Logs = new UnifiedTraitment(log);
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
        /// queue when it starts.
        /// </summary>
        internal void RunDueWorks(DateTime until)
        {
            foreach (var row in _Ctx.ReadRows("SELECT no_rep_queued_work, xml, due FROM rep_queued_work WHERE enqueued AND due <= @p0 ORDER BY due, no_rep_queued_work", until))
            {
                _Ctx.ExecuteNonQuery("DELETE FROM rep_queued_work WHERE no_rep_queued_work = @p0", row["no_rep_queued_work"]);
                RepQueuedWork work = null;
                try
                {
                    work = RepQueuedWork.LoadFromXMLWithError((string)row["xml"]);
                    using (Logs.Do("{0}", work.GetWorkTitle()))
                        work.Run(new ProgressTraitment(Logs), this, (DateTime)row["due"]);
                }
                catch (Exception ex)
                {
                    Logs.Error("{0} en échec : {1}", work?.GetWorkTitle() ?? "travail n°" + row["no_rep_queued_work"], ex.Message);
                }
            }
        }
    }
}
