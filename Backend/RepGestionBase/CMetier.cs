using System;
using System.Collections.Generic;
using System.Linq;
using LoadResources;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using RepMetier;
using RepMetier.Attributes;
using RepMetier.CMetier;

namespace RepGestionBase
{
    /// <summary>
    /// A business object: a tree of rows that loads with conditions on its tables, checks its
    /// data and saves its changes through the replicator.
    /// </summary>
    public abstract class CMetier
    {
        private TClassTable[] _Roots;

        public event EventHandler<ContexteMetierForLoadEventArgs> EvAvantLoad;
        public event EventHandler<ContexteMetierForLoadEventArgs> EvApresLoad;
        public event EventHandler<ContexteMetierEventArgs> EvAvantSauvegarde;
        public event EventHandler<ContexteMetierNoReturnsEnTransactionEventArgs> EvApresSauvegardeAvantCommit;
        public event EventHandler<ContexteMetierNoReturnsEventArgs> EvApresSauvegarde;

        protected CMetier()
        {
            _Roots = NewClass(null, new ContexteCMetier(this));
        }

        /// <summary>
        /// The whole save is one transaction; otherwise each of its jobs is.
        /// </summary>
        public bool TransactionClient { get; set; }

        public RepPriorities RepPriorities { get; set; } = RepPriorities.Asap;

        public JobTypes JobTypes { get; set; } = JobTypes.Object;

        /// <summary>
        /// Most instructions a job of the save holds; 0 for no limit.
        /// </summary>
        public int TailleBlockInstructions { get; set; }

        public object MutexRead { get; } = new object();

        /// <summary>
        /// Builds the root rows, with the tables under them.
        /// </summary>
        protected abstract TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier);

        /// <summary>
        /// True when the job being filled (InsTemp) must be sent before InsEnCours is added.
        /// </summary>
        protected virtual bool ConditionCoupureInstruction(Instructions InsTemp, Instruction InsEnCours, int ConditionCoupureInstruction)
        {
            return false;
        }

        /// <summary>
        /// The codes of the errors in the data, explained by the ErreurAttribut of the override.
        /// </summary>
        public abstract List<int> ListCheckData(ContexteMetier ContexteMetier);

        /// <summary>
        /// Nothing was loaded, or saved yet.
        /// </summary>
        public bool IsCreation()
        {
            return _Roots[0].Creation;
        }

        /// <summary>
        /// Loads the first root row that meets the condition of its alias, then its children.
        /// </summary>
        public void Load(ContexteMetier ctx, params ChampWhere[] wheres)
        {
            lock (MutexRead)
            {
                var lecture = new ContexteDeLecture();
                EvAvantLoad?.Invoke(this, new ContexteMetierForLoadEventArgs(ctx, wheres, lecture));
                _Roots = NewClass(null, new ContexteCMetier(this));
                foreach (var root in _Roots)
                {
                    var table = root.Ref.TableName;
                    var where = wheres.FirstOrDefault(w => w.Alias == table);
                    var sql = string.Format("SELECT * FROM {0} AS {0} WHERE {1}", table, string.IsNullOrEmpty(where?.Where) ? "TRUE" : where.Where);
                    if (!string.IsNullOrEmpty(where?.OrderBy))
                        sql += " ORDER BY " + where.OrderBy;
                    var rows = ctx.ReadRows(sql + " LIMIT 1");
                    if (rows.Count > 0)
                        root.Fill(ctx, rows[0], wheres, lecture);
                }
                EvApresLoad?.Invoke(this, new ContexteMetierForLoadEventArgs(ctx, wheres, lecture));
            }
        }

        /// <summary>
        /// Checks the data, then writes the changes: the instructions are sent in jobs cut at
        /// TailleBlockInstructions and where ConditionCoupureInstruction says, before the
        /// EvApresSauvegardeAvantCommit handlers send theirs.
        /// </summary>
        public void Save(ContexteMetier ctx)
        {
            lock (MutexRead)
            {
                var errors = ListCheckData(ctx);
                if (errors.Count > 0)
                    throw new LException(string.Join("\n", errors.Select(ErrorText)));
                EvAvantSauvegarde?.Invoke(this, new ContexteMetierEventArgs(ctx));

                var sauvegarde = new ContexteDeSauvegarde(ctx);
                var instructions = new Instructions();
                foreach (var root in _Roots)
                    root.Emit(sauvegarde, instructions);
                var returns = new List<NoReturns>();
                bool open = TransactionClient;
                if (open)
                    ctx.BeginTransaction();
                try
                {
                    var block = new Instructions();
                    foreach (var instruction in instructions)
                    {
                        if (block.Count > 0 && ((TailleBlockInstructions > 0 && block.Count >= TailleBlockInstructions) || ConditionCoupureInstruction(block, instruction, block.Count)))
                        {
                            returns.Add(ctx.SendToReplicateur(block, RepPriorities, JobTypes));
                            block = new Instructions();
                        }
                        block.Add(instruction);
                    }
                    returns.Add(ctx.SendToReplicateur(block, RepPriorities, JobTypes));
                    EvApresSauvegardeAvantCommit?.Invoke(this, new ContexteMetierNoReturnsEnTransactionEventArgs(ctx, sauvegarde, returns));
                    if (open)
                    {
                        open = false;
                        ctx.EndTransaction(true);
                    }
                }
                catch
                {
                    if (open)
                        ctx.EndTransaction(false);
                    throw;
                }
                foreach (var root in _Roots)
                    root.AfterSave();
                EvApresSauvegarde?.Invoke(this, new ContexteMetierNoReturnsEventArgs(ctx, returns));
            }
        }

        private string ErrorText(int code)
        {
            var prefix = code + " : ";
            var texts = GetType().GetMethod("ListCheckData").GetCustomAttributes(typeof(ErreurAttribut), true).Cast<ErreurAttribut>();
            var text = texts.Select(t => t.Text).FirstOrDefault(t => t.StartsWith(prefix));
            return LoadPack.Translate(text == null ? prefix.Trim() : text.Substring(prefix.Length));
        }
    }
}
