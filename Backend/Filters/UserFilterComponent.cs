using System;
using System.Collections.Generic;
using System.Xml.Linq;
using LoadResources;
using RepClient;
using RepGestionSQL;
using TemplateObjet.API;

namespace Filters
{
    /// <summary>
    /// The filter a user puts on a report field, kept as XML:
    /// &lt;filtre&gt;&lt;condition champ="table.colonne" operateur="&gt;=" valeur="30"/&gt;...&lt;/filtre&gt;,
    /// its conditions all to hold. SQLFilter gives it as a condition on the FROM given to
    /// FilterQuery, its tables named by their aliases there.
    /// </summary>
    public class UserFilterComponent : FilterComponent
    {
        private static readonly HashSet<string> _Operateurs = new HashSet<string> { "=", "<>", "<", "<=", ">", ">=", "LIKE" };

        private Extractor.TableFromQuery[] _Tables = new Extractor.TableFromQuery[0];
        private string _XMLFilter;

        /// <summary>
        /// </summary>
        /// <param name="pool">The database of the report.</param>
        /// <param name="userParams">The settings of the user.</param>
        /// <param name="parent">The filter this one is part of; null for none.</param>
        public UserFilterComponent(SQLPool pool, ParamsValues userParams, FilterComponent parent)
        {
        }

        /// <summary>
        /// The FROM (with its keyword) the condition is for.
        /// </summary>
        public void FilterQuery(string fromClause)
        {
            _Tables = ExtractTablesFromQuery(" " + fromClause.TrimStart());
        }

        public string XMLFilter
        {
            get { return _XMLFilter; }
            set
            {
                _XMLFilter = value;
                List<string> conditions = new List<string>();
                if (!string.IsNullOrEmpty(value))
                {
                    foreach (XElement condition in XElement.Parse(value).Elements("condition"))
                    {
                        string operateur = ((string)condition.Attribute("operateur") ?? "=").Trim().ToUpperInvariant();
                        if (!_Operateurs.Contains(operateur))
                            throw new NotSupportedException(LoadPack.StringFormat("Opérateur '{0}' de filtre inconnu", operateur));
                        string valeur = FormatString.SqlEscape((string)condition.Attribute("valeur") ?? "");
                        conditions.Add(Champ((string)condition.Attribute("champ")) + " " + operateur + " '" + valeur + "'");
                    }
                }
                SQLFilter = string.Join(" AND ", conditions);
            }
        }

        /// <summary>
        /// The condition; "" when the filter has none.
        /// </summary>
        public string SQLFilter { get; private set; } = "";

        private string Champ(string champ)
        {
            int point = champ.LastIndexOf('.');
            foreach (Extractor.TableFromQuery table in _Tables)
            {
                if (point > 0 && string.Equals(table.Table, champ.Substring(0, point), StringComparison.OrdinalIgnoreCase))
                    return table.Alias + champ.Substring(point);
            }
            return champ;
        }
    }
}
