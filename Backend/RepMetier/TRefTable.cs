using System;

namespace RepMetier
{
    /// <summary>
    /// A table of a business object. Each row built from it raises EvConstruction, where the row
    /// gets its child tables and column policy.
    /// </summary>
    public class TRefTable
    {
        public class EventArgsConstruction : EventArgs
        {
            internal EventArgsConstruction(TClassTable parent)
            {
                Parent = parent;
            }

            /// <summary>
            /// The row being built.
            /// </summary>
            public TClassTable Parent { get; }
        }

        public class EventArgsAddNewClassTable : EventArgs
        {
            internal EventArgsAddNewClassTable(TClassTable classTable, object champs)
            {
                ClassTable = classTable;
                Champs = champs;
            }

            public TClassTable ClassTable { get; }

            /// <summary>
            /// The arguments given to AddNewClassTable.
            /// </summary>
            public object Champs { get; }
        }

        public event EventHandler<EventArgsConstruction> EvConstruction;
        public event EventHandler<EventArgsAddNewClassTable> EvAddNewClassTable;

        public TRefTable(string tableName)
        {
            TableName = tableName;
        }

        /// <summary>
        /// The table's name, also its alias in SQL; its key is no_&lt;name&gt;.
        /// </summary>
        public string TableName { get; }

        public TypeInsWrite TypeInsWrite { get; set; }

        internal void OnConstruction(TClassTable row)
        {
            EvConstruction?.Invoke(this, new EventArgsConstruction(row));
        }

        internal void OnAddNewClassTable(TClassTable row, object champs)
        {
            EvAddNewClassTable?.Invoke(this, new EventArgsAddNewClassTable(row, champs));
        }
    }
}
