using System;
using System.Collections.Generic;
using System.Linq;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier.CMetier;

namespace RepMetier
{
    /// <summary>
    /// One row of a table in a business object's tree, with its 1:1 child rows (joined through
    /// its column no_&lt;child table&gt;) and its 1:N child lists (whose rows hold
    /// no_&lt;its table&gt;). It tracks what changed since it was loaded, and writes itself on save.
    /// </summary>
    public class TClassTable
    {
        private readonly Dictionary<string, object> _Values = new Dictionary<string, object>();
        private readonly Dictionary<string, object> _Lecture = new Dictionary<string, object>();
        private Dictionary<string, object> _Loaded = new Dictionary<string, object>();
        private readonly List<TClassTable> _Children = new List<TClassTable>();

        public event EventHandler<ContexteDeLecture.ContexteDeLectureEventArgs> EvImplementation;

        /// <summary>
        /// A 1:1 child row of parent.
        /// </summary>
        public TClassTable(TClassTable parent, TRefTable table)
            : this(parent, table, parent?.ContexteCMetier)
        {
        }

        /// <summary>
        /// A root row of a business object.
        /// </summary>
        public TClassTable(TClassTable parent, TRefTable table, ContexteCMetier contexteCMetier)
        {
            Parent = parent;
            Ref = table;
            ContexteCMetier = contexteCMetier;
            if (parent != null && !(parent is TClassTables))
                parent._Children.Add(this);
            table.OnConstruction(this);
        }

        /// <summary>
        /// A child list: it is declared, not built from its table.
        /// </summary>
        internal TClassTable(TClassTable parent, TRefTable table, bool list)
        {
            Parent = parent;
            Ref = table;
            ContexteCMetier = parent.ContexteCMetier;
            parent._Children.Add(this);
        }

        internal TClassTable Parent { get; }

        internal TRefTable Ref { get; }

        internal ContexteCMetier ContexteCMetier { get; }

        internal bool Creation { get; private set; } = true;

        internal bool Deleted { get; set; }

        internal string KeyColumn => "no_" + Ref.TableName;

        public Comportement Comportement { get; } = new Comportement();

        public MagicNumber MagicNumber { get; private set; } = new MagicNumber();

        /// <summary>
        /// Marked for deletion, itself or, for a row of a list, its owner.
        /// </summary>
        public bool A_Supprimer => Deleted || (Parent is TClassTables && Parent.Parent.A_Supprimer);

        /// <summary>
        /// The row exists in the database (until its save is committed, a new row does not).
        /// </summary>
        public bool IsPrimaryKey => !Creation && this[KeyColumn] != null;

        /// <summary>
        /// The value of a column: as set, as loaded, else its read default (SetLecture), else null.
        /// </summary>
        public object this[string column]
        {
            get
            {
                object value;
                if (_Values.TryGetValue(column, out value) || _Lecture.TryGetValue(column, out value))
                    return value;
                return null;
            }
            set
            {
                _Values[column] = value;
            }
        }

        public virtual TClassTable this[MagicNumber magic] => MagicNumber == magic ? this : null;

        /// <summary>
        /// The rows to show; a list gives its rows not marked for deletion, a row none.
        /// </summary>
        public virtual IEnumerable<TClassTable> A_Afficher => Enumerable.Empty<TClassTable>();

        public void SetLecture(string column, object value)
        {
            _Lecture[column] = value;
        }

        /// <summary>
        /// Whether any of the columns differs from its loaded value; in a new row, whether it was
        /// set.
        /// </summary>
        public bool GetIsModifDonnee(params string[] columns)
        {
            return columns.Any(IsModified);
        }

        private bool IsModified(string column)
        {
            if (!_Values.ContainsKey(column))
                return false;
            if (Creation)
                return true;
            object loaded;
            _Loaded.TryGetValue(column, out loaded);
            return !SameValue(_Values[column], loaded);
        }

        private static bool SameValue(object a, object b)
        {
            if (a == null || b == null)
                return a == b;
            if (a is IConvertible && b is IConvertible && !(a is string) && !(b is string))
            {
                try
                {
                    return Convert.ToDecimal(a) == Convert.ToDecimal(b);
                }
                catch (Exception)
                {
                }
            }
            return a.Equals(b);
        }

        public TClassTables GetTables(string alias)
        {
            return _Children.OfType<TClassTables>().FirstOrDefault(c => c.Ref.TableName == alias);
        }

        public TClassTable GetTable(string alias)
        {
            return _Children.FirstOrDefault(c => !(c is TClassTables) && c.Ref.TableName == alias);
        }

        private IEnumerable<TClassTable> OneToOne => _Children.Where(c => !(c is TClassTables));

        private IEnumerable<TClassTables> Lists => _Children.OfType<TClassTables>();

        public virtual void Delete()
        {
            Deleted = true;
        }

        /// <summary>
        /// Makes the row new again: the next save inserts it under a new key, and its parent
        /// points to that one.
        /// </summary>
        public void SetCreation()
        {
            Creation = true;
            MagicNumber = new MagicNumber();
            _Values.Remove(KeyColumn);
            _Loaded = new Dictionary<string, object>();
        }

        /// <summary>
        /// A new row has something to write: values, or read defaults.
        /// </summary>
        private bool Writes => !Creation || _Values.Count > 0 || _Lecture.Count > 0;

        /// <summary>
        /// The key and link columns: its key, its owner's key for a row of a list, and the key
        /// of each 1:1 child.
        /// </summary>
        private IEnumerable<string> LinkColumns
        {
            get
            {
                yield return KeyColumn;
                if (Parent is TClassTables)
                    yield return Parent.Parent.KeyColumn;
                foreach (var child in OneToOne)
                    yield return child.KeyColumn;
            }
        }

        /// <summary>
        /// What a save writes in a key or link column: the number, or the magic number of a row
        /// not inserted yet.
        /// </summary>
        private object LinkValue(string column)
        {
            if (column == KeyColumn)
                return Creation ? MagicNumber : this[column];
            if (Parent is TClassTables && column == Parent.Parent.KeyColumn)
                return Parent.Parent.LinkValue(column);
            var child = OneToOne.FirstOrDefault(c => c.KeyColumn == column);
            if (child != null && child.Creation && child.Writes)
                return child.MagicNumber;
            if (child != null && !child.Creation)
                return child[column];
            return this[column];
        }

        /// <summary>
        /// The field of a key or link column while it is only a magic number, else null.
        /// </summary>
        public Field GetMagicField(string column)
        {
            var value = LinkValue(column);
            return value is MagicNumber ? new Field(column, value) : null;
        }

        /// <summary>
        /// The fields a save writes: for a new row, or with all, every writable column and its
        /// key and links; otherwise the writable columns and links that changed.
        /// </summary>
        public Fields AutoFields(ContexteDeSauvegarde contexteDeSauvegarde, bool all)
        {
            var fields = new Fields();
            var links = LinkColumns.ToList();
            foreach (var column in _Lecture.Keys.Union(_Values.Keys).Except(links))
            {
                var mode = Comportement.Mode(column);
                if ((mode == TypeRW.RW || (mode == TypeRW.R && Creation)) && (all || Creation || IsModified(column)) && !(Creation && this[column] == null))
                    fields.Add(new Field(column, this[column]));
            }
            foreach (var column in links)
            {
                var value = LinkValue(column);
                if (column == KeyColumn ? (all || Creation) : (all || Creation || value is MagicNumber || IsModified(column)))
                    if (value != null)
                        fields.Add(new Field(column, value));
            }
            return fields;
        }

        /// <summary>
        /// The instructions that save the row and its children: a 1:1 child before the row that
        /// points to it, the row before its lists; a deleted row after its lists and before its
        /// 1:1 children.
        /// </summary>
        internal void Emit(ContexteDeSauvegarde contexte, Instructions output)
        {
            if (A_Supprimer)
            {
                foreach (var row in Lists.SelectMany(l => l.Rows))
                    row.Emit(contexte, output);
                if (!Creation && this[KeyColumn] != null)
                    output.Add(new InstructionDelete(Ref.TableName, Convert.ToString(this[KeyColumn])));
                foreach (var child in OneToOne.Where(c => c.Deleted))
                    child.Emit(contexte, output);
                return;
            }
            foreach (var child in OneToOne.Where(c => !c.A_Supprimer))
                child.Emit(contexte, output);
            if (Creation)
            {
                if (Writes)
                    output.Add(new InsInsertMagic(Ref.TableName, AutoFields(contexte, false).ToArray()));
            }
            else
            {
                var fields = AutoFields(contexte, false);
                if (fields.Count > 0)
                    output.Add(new InsUpdateMagic(Ref.TableName, fields, Convert.ToString(this[KeyColumn])));
            }
            foreach (var row in Lists.SelectMany(l => l.Rows))
                row.Emit(contexte, output);
            foreach (var child in OneToOne.Where(c => c.A_Supprimer))
                child.Emit(contexte, output);
        }

        /// <summary>
        /// Once the save is committed: new rows take their generated keys, links the keys they
        /// point to, and what was written becomes the loaded state.
        /// </summary>
        internal void AfterSave()
        {
            foreach (var child in OneToOne)
                child.AfterSave();
            foreach (var row in Lists.SelectMany(l => l.Rows))
                row.AfterSave();
            if (A_Supprimer || !Writes)
                return;
            foreach (var column in LinkColumns.ToList())
            {
                var magic = LinkValue(column) as MagicNumber;
                if (magic != null && magic.No != null)
                    _Values[column] = magic.No.Value;
            }
            Creation = false;
            _Loaded = new Dictionary<string, object>(_Values);
        }

        /// <summary>
        /// Fills the row from its database values, then loads its 1:1 children and its lists.
        /// </summary>
        internal void Fill(ContexteMetier ctx, Dictionary<string, object> values, ChampWhere[] wheres, ContexteDeLecture lecture)
        {
            _Values.Clear();
            foreach (var value in values)
                if (Comportement.Mode(value.Key) != TypeRW.Deny)
                    _Values[value.Key] = value.Value;
            Creation = false;
            _Loaded = new Dictionary<string, object>(_Values);
            foreach (var child in OneToOne)
            {
                var no = this[child.KeyColumn];
                if (no == null)
                    continue;
                var rows = ctx.ReadRows(string.Format("SELECT * FROM {0} AS {0} WHERE {0}.{1} = @p0", child.Ref.TableName, child.KeyColumn), no);
                if (rows.Count > 0)
                    child.Fill(ctx, rows[0], wheres, lecture);
            }
            foreach (var list in Lists)
            {
                var where = wheres.FirstOrDefault(w => w.Alias == list.Ref.TableName);
                var sql = string.Format("SELECT * FROM {0} AS {0} WHERE {0}.{1} = @p0", list.Ref.TableName, KeyColumn);
                if (!string.IsNullOrEmpty(where?.Where))
                    sql += " AND (" + where.Where + ")";
                if (!string.IsNullOrEmpty(where?.OrderBy))
                    sql += " ORDER BY " + where.OrderBy;
                foreach (var row in ctx.ReadRows(sql, this[KeyColumn]))
                    list.AddRow().Fill(ctx, row, wheres, lecture);
            }
            EvImplementation?.Invoke(this, new ContexteDeLecture.ContexteDeLectureEventArgs(lecture));
        }
    }
}
