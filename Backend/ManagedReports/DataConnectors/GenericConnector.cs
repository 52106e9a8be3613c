using System;
using System.Collections.Generic;
using System.Globalization;
using IOLicence;
using ManagedReports.Elements;
using RepCommon;
using RepGestionBase;
using RepMetier;
using TemplateObjet.API;

namespace ManagedReports.DataConnectors
{
    /// <summary>
    /// The base of the connectors that give a report its data: from the definition
    /// (GlobalDefinition), Init builds the fields, their detail columns and the sorting, then
    /// the connector prepares itself (OnInit); FetchDatas gives a page of rows, FetchTotal the
    /// totals line; the report parameters (SetAutoFilterData) take effect at the next fetch
    /// after InvalidateCache.
    /// </summary>
    public abstract class GenericConnector
    {
        private readonly EMElementLibrary _Library;
        private readonly Rights _UserRights;
        private readonly Dictionary<string, string> _AutoFilters = new Dictionary<string, string>();

        /// <summary>
        /// The detail columns, by field UID; null when no field has any.
        /// </summary>
        protected Dictionary<string, DetailedDataInfo> _Details;

        protected GenericConnector(EMElementLibrary library, Rights userRights)
        {
            _Library = library;
            _UserRights = userRights;
        }

        /// <summary>
        /// The definition of the report's data, set before Init.
        /// </summary>
        public ConnectorDesc GlobalDefinition { get; set; }

        /// <summary>
        /// The fields, by the property their values are read under, in the order of the columns.
        /// </summary>
        protected Dictionary<string, FieldDataComposante> DataComposantes { get; } = new Dictionary<string, FieldDataComposante>();

        /// <summary>
        /// The elements the rows are sorted by; null for none.
        /// </summary>
        protected List<SComputedField> SortingFields { get; private set; }

        /// <summary>
        /// The number of rows; -1 before the first fetch.
        /// </summary>
        public abstract int TotalRows { get; }

        /// <summary>
        /// Builds the fields of the definition afresh, then prepares the connector.
        /// </summary>
        public void Init(ContexteMetier context)
        {
            DataComposantes.Clear();
            _Details = null;
            for (int i = 0; i < GlobalDefinition.Fields.Length; i++)
            {
                ConnectorDesc.Field def = GlobalDefinition.Fields[i];
                DetailedDataInfo detail = null;
                if (def.DetailBy != null)
                {
                    if (_Details == null)
                        _Details = new Dictionary<string, DetailedDataInfo>();
                    detail = new DetailedDataInfo(_Details.Count, new ComputedField(_Library, def.DetailBy.UID, def.DetailBy.LibUID, def.DetailBy.CustomElement), def.DetailCustomSQL);
                    _Details.Add(def.UID, detail);
                }
                ComputedField element = new ComputedField(_Library, def.ElementUID, null, def.CustomElement);
                FieldData parent = new FieldData(def, element.IsValid && _UserRights.CanSee(element.Element.UID), detail);
                FieldDataComposante primary = new FieldDataComposante(parent, element.Element, SqlConnector.AggregatModeToDataOperation(def.AgregatMode), i);
                DataComposantes.Add(def.Name, OnCreateComposante(primary));
            }
            SortingFields = null;
            if (GlobalDefinition.Sorting != null)
            {
                SortingFields = new List<SComputedField>();
                foreach (ConnectorDesc.SortingField sf in GlobalDefinition.Sorting)
                    SortingFields.Add(new SComputedField(_Library, sf.UID, sf.LibUID, sf.CustomElement, sf.Ascending));
            }
            InvalidateCache();
            OnInit(context, _Library);
        }

        /// <summary>
        /// The rows from start, len of them (all when len is negative), in the report's order.
        /// </summary>
        public List<MetierData> FetchDatas(ContexteMetier context, int start, int len)
        {
            return OnFetchDatas(context, start, len);
        }

        /// <summary>
        /// The totals line.
        /// </summary>
        public MetierData FetchTotal(ContexteMetier context)
        {
            return OnFetchTotal(context);
        }

        /// <summary>
        /// The detail columns of a field, their keys in order; null when it has none.
        /// </summary>
        public DetailedDataInfo GetDetails(string fieldUid)
        {
            DetailedDataInfo detail = null;
            if (_Details != null)
                _Details.TryGetValue(fieldUid, out detail);
            return detail;
        }

        /// <summary>
        /// The value of the report parameter key ({{key}} in the queries); null for none.
        /// </summary>
        public void SetAutoFilterData(string key, object value)
        {
            if (value == null)
            {
                _AutoFilters.Remove(key);
            }
            else if (value is string || value is char || value is DateTime)
            {
                string text = value is DateTime ? StringSQL.FormatSQLDateTime((DateTime)value) : value.ToString();
                _AutoFilters[key] = "'" + FormatString.SqlEscape(text) + "'";
            }
            else if (value is bool)
            {
                _AutoFilters[key] = (bool)value ? "TRUE" : "FALSE";
            }
            else
            {
                _AutoFilters[key] = Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The value of a report parameter as SQL text; null when it has none.
        /// </summary>
        protected object GetAutoFilterData(string key)
        {
            string value;
            return _AutoFilters.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Forgets what was fetched; the base keeps nothing itself.
        /// </summary>
        public virtual void InvalidateCache()
        {
        }

        protected virtual void OnInit(ContexteMetier context, EMElementLibrary library)
        {
        }

        protected abstract List<MetierData> OnFetchDatas(ContexteMetier context, int start, int len);

        protected abstract MetierData OnFetchTotal(ContexteMetier context);

        protected abstract FieldDataComposante OnCreateComposante(FieldDataComposante primaryDefinition);
    }
}
