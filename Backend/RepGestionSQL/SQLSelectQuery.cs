using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RepGestionSQL
{
    /// <summary>
    /// SELECT &lt;fields, in the order added&gt; FROM &lt;FromClause&gt; WHERE &lt;WhereClause&gt; AND
    /// (&lt;SecondWhereClause&gt;), grouped by the positions of the fields that are not aggregates
    /// when some are.
    /// </summary>
    public class SQLSelectQuery : SQLQuery
    {
        private static readonly Regex _AggregateRegex = new Regex(@"^\s*(MAX|MIN|SUM|AVG|ARRAY_ACCUM|DCOUNT|COUNT)\s*\(", RegexOptions.IgnoreCase);

        private readonly List<string> _SelectFields = new List<string>();

        public SQLSelectQuery(int uid)
        {
            UID = uid;
        }

        public int UID { get; }

        /// <summary>
        /// The FROM body, without the keyword.
        /// </summary>
        public string FromClause { get; set; } = "";

        public string WhereClause { get; set; } = "";

        /// <summary>
        /// A restriction added to WhereClause, such as the keys of one page.
        /// </summary>
        public string SecondWhereClause { get; set; } = "";

        public int FieldCounts => _SelectFields.Count;

        public void AddSelectField(params string[] fields)
        {
            _SelectFields.AddRange(fields);
        }

        public string[] GetSelectFieldsCopy()
        {
            return _SelectFields.ToArray();
        }

        /// <summary>
        /// The same columns over every row as one: the key and the fields that are not aggregates
        /// are NULL, a windowed aggregate AGG(inner) OVER(...) is its inner aggregate; without
        /// the SecondWhereClause when ignoreSecondWhereClause.
        /// </summary>
        public SQLSelectQuery MakeTotalizationQuery(bool ignoreSecondWhereClause)
        {
            SQLSelectQuery total = new SQLSelectQuery(UID)
            {
                FromClause = FromClause,
                WhereClause = WhereClause,
                SecondWhereClause = ignoreSecondWhereClause ? "" : SecondWhereClause
            };
            for (int i = 0; i < _SelectFields.Count; i++)
            {
                string field = _SelectFields[i];
                if (i == 0 || !IsAggregate(field))
                {
                    field = "NULL";
                }
                else if (Regex.IsMatch(field, @"\)\s*OVER\s*\(", RegexOptions.IgnoreCase))
                {
                    int open = field.IndexOf('(');
                    int depth = 0;
                    for (int end = open; end < field.Length; end++)
                    {
                        if (field[end] == '(')
                            depth++;
                        else if (field[end] == ')' && --depth == 0)
                        {
                            field = field.Substring(open + 1, end - open - 1);
                            break;
                        }
                    }
                }
                total.AddSelectField(field);
            }
            return total;
        }

        public override string Query
        {
            get
            {
                StringBuilder query = new StringBuilder("SELECT ");
                query.Append(string.Join(", ", _SelectFields));
                query.Append(" FROM ").Append(FromClause);
                if (WhereClause != "" && !string.IsNullOrEmpty(SecondWhereClause))
                    query.Append(" WHERE ").Append(WhereClause).Append(" AND (").Append(SecondWhereClause).Append(")");
                else if (WhereClause != "" || !string.IsNullOrEmpty(SecondWhereClause))
                    query.Append(" WHERE ").Append(WhereClause != "" ? WhereClause : SecondWhereClause);
                if (_SelectFields.Any(IsAggregate))
                {
                    List<string> groups = new List<string>();
                    for (int i = 0; i < _SelectFields.Count; i++)
                    {
                        if (!IsAggregate(_SelectFields[i]) && _SelectFields[i].Trim().ToUpperInvariant() != "NULL")
                            groups.Add((i + 1).ToString());
                    }
                    if (groups.Count > 0)
                        query.Append(" GROUP BY ").Append(string.Join(", ", groups));
                }
                return query.ToString();
            }
        }

        private static bool IsAggregate(string field)
        {
            return _AggregateRegex.IsMatch(field);
        }
    }
}
