using ManagedReports.Elements;
using VReport.Constantes;

namespace ManagedReports.DataConnectors
{
    /// <summary>
    /// The definition of a report's data: the queries its rows come from, its fields and its
    /// sorting.
    /// </summary>
    public class ConnectorDesc
    {
        public From[] FromQueries { get; set; } = new From[0];

        /// <summary>
        /// The fields, in the order of the report's columns.
        /// </summary>
        public Field[] Fields { get; set; } = new Field[0];

        /// <summary>
        /// The sorting of the rows, first key first; null for none.
        /// </summary>
        public SortingField[] Sorting { get; set; }

        /// <summary>
        /// A query the values come from: the FROM body (tables, joins and aliases, without the
        /// keyword), its condition (without WHERE), and the key of a row in it.
        /// </summary>
        public class From
        {
            public string Id { get; set; } = "";

            public string Join { get; set; }

            public string Where { get; set; }

            /// <summary>
            /// The SQL key of a row, such as m.no_magasin; "1" for a report of one row.
            /// </summary>
            public string JoinField { get; set; }

            /// <summary>
            /// Whether its keys make the rows of the report; the first query is when none is.
            /// </summary>
            public bool Primary { get; set; }
        }

        /// <summary>
        /// An element a window (OVER) is partitioned by.
        /// </summary>
        public class WindowField
        {
            public string UID { get; set; }

            public EMSQLElement CustomElement { get; set; }
        }

        /// <summary>
        /// An element rows are sorted by, with the lookup query that gives its order or label.
        /// </summary>
        public class SortingField
        {
            public string UID { get; set; }

            public string LibUID { get; set; }

            public EMSQLElement CustomElement { get; set; }

            public bool Ascending { get; set; } = true;
        }

        /// <summary>
        /// A field of the report: the element whose values it shows, by Name, and how.
        /// </summary>
        public class Field
        {
            public string UID { get; set; }

            /// <summary>
            /// The property the rows give its value under.
            /// </summary>
            public string Name { get; set; }

            public string ElementUID { get; set; }

            public EMSQLElement CustomElement { get; set; }

            public VReportAgregatMode AgregatMode { get; set; }

            /// <summary>
            /// The Ids of the queries it is read from, comma separated: * for all, empty for the
            /// first that has its element.
            /// </summary>
            public string RequestId { get; set; } = "";

            /// <summary>
            /// A SQL condition on the rows it counts.
            /// </summary>
            public string SQLFilter { get; set; }

            /// <summary>
            /// A user filter (UserFilterComponent) on the rows it counts.
            /// </summary>
            public string XMLFilter { get; set; }

            public WindowField[] WindowedBy { get; set; }

            public SortingField[] WindowOrderedBy { get; set; }

            /// <summary>
            /// The element its values are split by, one column per value; null for none.
            /// </summary>
            public SortingField DetailBy { get; set; }

            /// <summary>
            /// A query giving the values of DetailBy, instead of those found in the rows.
            /// </summary>
            public string DetailCustomSQL { get; set; }
        }
    }
}
