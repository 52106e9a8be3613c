using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace RepMetier
{
    /// <summary>
    /// A 1:N child list of a row: its rows, in order, those marked for deletion included until
    /// they are removed.
    /// </summary>
    public class TClassTables : TClassTable, IEnumerable<TClassTable>
    {
        private readonly List<TClassTable> _Rows = new List<TClassTable>();

        public TClassTables(TClassTable parentRow, TRefTable childTable)
            : base(parentRow, childTable, true)
        {
        }

        internal List<TClassTable> Rows => _Rows;

        public IEnumerator<TClassTable> GetEnumerator()
        {
            return _Rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override TClassTable this[MagicNumber magic] => _Rows.First(r => r.MagicNumber == magic);

        public override IEnumerable<TClassTable> A_Afficher => _Rows.Where(r => !r.Deleted).ToList();

        /// <summary>
        /// A new row at the end, built through the list's table; then EvAddNewClassTable gets it
        /// with the arguments.
        /// </summary>
        public TClassTable AddNewClassTable(params object[] champs)
        {
            var row = AddRow();
            Ref.OnAddNewClassTable(row, champs);
            return row;
        }

        internal TClassTable AddRow()
        {
            var row = new TClassTable(this, Ref);
            _Rows.Add(row);
            return row;
        }

        public void Delete(MagicNumber magic)
        {
            this[magic].Delete();
        }

        public override void Delete()
        {
            foreach (var row in _Rows)
                row.Delete();
        }

        public void RemoveRange(IEnumerable<TClassTable> rows)
        {
            foreach (var row in rows.ToList())
                _Rows.Remove(row);
        }

        /// <summary>
        /// Moves the row to position pos of the list.
        /// </summary>
        /// <param name="fixe">the row keeps that place; nothing else reorders the list here</param>
        public void SetTablePosition(MagicNumber magic, int pos, bool fixe)
        {
            var row = this[magic];
            _Rows.Remove(row);
            _Rows.Insert(Math.Max(0, Math.Min(pos, _Rows.Count)), row);
        }
    }
}
