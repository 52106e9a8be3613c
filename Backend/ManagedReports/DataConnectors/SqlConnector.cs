/*
 * Turns a report connector definition into SQL SELECT statements and merges their results into one
 * data object per row key. OnInit first reads which detail values exist. It then builds one query
 * per From source: the join key sits in column 0, followed by each composante's aggregated column
 * and its per-detail columns, and every column position is recorded in the composante's Sources.
 * OnFetchDatas gets the sorted row keys once from the primary sources and caches them, creates one
 * SqlMetierDataWrapper per key of the requested page, then runs each built query restricted to
 * those keys and merges every row into the wrapper with the same key. OnFetchTotal merges
 * totalization variants of the same queries into one wrapper. The fetch methods read the
 * _CompleteQueries built by OnInit, and _FetchSyncObj serialises fetching, merging and cache
 * invalidation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using RepGestionSQL;
using ManagedReports.Elements;
using RepCommon;
using RepGestionBase;
using RepMetier;
using VReport.Constantes;
using LoadResources;
using Filters;
using IOLicence;
using TemplateObjet;

namespace ManagedReports.DataConnectors
{
    /// <summary>
    /// Interpréteur des données commun aux SELECT SQL.
    /// </summary>
    public class SqlConnector
        : GenericConnector
    {
        /// <summary>
        /// Upper bound on the detail values taken from the ordinary detail lookup in OnInit. Each
        /// value becomes one extra column per detailed field in every query, so 40 caps that
        /// growth; the grid route in OnInit does not apply it.
        /// </summary>
        const Int32 _NbDetailMax = 40;

        /// <summary>
        /// Liste des champs Remplacement
        /// </summary>
        private List<ChampsRemplacement> _Remplaces;
        #region internal definitions
        /// <summary>
        /// Contien la requête de base et son champ join, et une liste de champs utilisés, malgrè le fait qu'il y aie une redondance avec le parent,
        /// cette classe a été écrites ainsi pour les performances de la récupération des données.
        /// </summary>
        /// <remarks>
        /// Sauf changement de la définition de requêtes, les champs seront placés à partir de l'indice 1 dans l'ordre des champs de DataComposantes
        /// </remarks>
        private SQLSelectQuery[] _CompleteQueries;

        /// <summary>
        /// Clefs primaires des lignes à récupérer
        /// </summary>
        private List<Object> _GoalsPrimaryKeys;

        /// <summary>
        /// Usage interne donnant un pointeur sur un MetierData retourné par GetDatas.
        /// </summary>
        private class SqlMetierDataWrapper
            : MetierData
        {
            #region internal definitions
            /// <summary>
            /// Row key this wrapper stands for. OnFetchDatas uses the same value as the dictionary
            /// key that routes query rows to Merge, and OnFetchTotal sets it to 0.
            /// </summary>
            public Object _Id;
            /// <summary>
            /// Connector whose DataComposantes, _Details and _FetchSyncObj the wrapper reads; the
            /// wrapper keeps no column layout of its own.
            /// </summary>
            private SqlConnector _ParentConnector;
            /// <summary>
            /// One slot per composante, addressed by SqlFieldDataComposante.DataIndex; a slot stays
            /// null until Merge receives a non-null value for it.
            /// </summary>
            private Object[] _Data;
            /// <summary>
            /// Per-detail value arrays: the outer index is DetailedDataInfo.IndexDetail and the
            /// inner index is the key position that GetKeyIndice returns. It stays null when the
            /// connector has no details.
            /// </summary>
            private Object[][] _IndicedData;
            #endregion
            /// <summary>
            /// Sizes the storage from the connector's composante count and from the number of key
            /// values each detail holds at this moment. It must therefore be created after OnInit
            /// has registered every detail key, because keys added later would have no slot.
            /// </summary>
            public SqlMetierDataWrapper(SqlConnector parentConnector, Object id)
                : base(null)
            {
                _ParentConnector = parentConnector;
                _Data = new Object[parentConnector.DataComposantes.Count];
                _Id = id;
                if (parentConnector._Details != null)
                {
                    _IndicedData = new Object[parentConnector._Details.Count][];
                    foreach (DetailedDataInfo iDataInfo in parentConnector._Details.Values)
                    {
                        _IndicedData[iDataInfo.IndexDetail] = new Object[iDataInfo.Count];
                    }
                }
            }

            /// <summary>
            /// Looks up the composante by property name and returns the merged value. With no
            /// indice it returns the aggregated slot, otherwise the slot for that detail key.
            /// Unknown names, non-SQL composantes, composantes without detail data and detail
            /// values not registered in OnInit all give null. The sqlField argument is not read.
            /// </summary>
            public override Object GetElement(string propriete
                , string sqlField = null
                , Object indice = null)
            {
                FieldDataComposante cmp;
                if (_ParentConnector.DataComposantes.TryGetValue(propriete, out cmp))
                {
                    SqlFieldDataComposante sqlCmp = cmp as SqlFieldDataComposante;
                    if (sqlCmp != null)
                    {
                        if (indice == null)
                        {
                            return _Data[sqlCmp.DataIndex];
                        }
                        else if (sqlCmp.Parent.DetailedData != null)
                        {
                            Object[] indexedData = _IndicedData[sqlCmp.Parent.DetailedData.IndexDetail];
                            // A negative position means the detail value was not among those found
                            // in OnInit, for example one beyond the _NbDetailMax cap.
                            Int32 iKeyIndice = sqlCmp.Parent.DetailedData.GetKeyIndice(indice);
                            // The length check also rejects a position beyond the array that was
                            // sized when this wrapper was built.
                            if (iKeyIndice >= 0 && indexedData.Length > iKeyIndice)
                            {
                                return indexedData[iKeyIndice];
                            }
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Returns the key given at construction, which is 0 for the total row.
            /// </summary>
            public override Object GetId()
            {
                return _Id;
            }

            /// <summary>
            /// Combines the value already accumulated with a newly read one for the same
            /// composante, so several rows or queries that feed one field fold into a single value.
            /// Unique keeps the first value. Any operation a type has no case for falls through to
            /// null; Merge then treats the slot as empty, and the next value read starts over.
            /// </summary>
            protected static Object Operation(DataOperation operation, ElementFieldType type, Object operand1, Object operand2)
            {
                if (DataOperation.Unique == operation)
                {
                    return operand1;
                }
                switch (type)
                {
                    // Booleans: Max acts as OR and Min as AND, because true compares greater than
                    // false; Sum is also OR. Avg and Count give null.
                    case ElementFieldType.BOOLEEN:
                        {
                            Boolean val = Convert.ToBoolean(operand1);
                            Boolean val2 = Convert.ToBoolean(operand2);
                            switch (operation)
                            {
                                case DataOperation.Max:
                                    if (val.CompareTo(val2) > 0)
                                        return val;
                                    return val2;
                                case DataOperation.Min:
                                    if (val.CompareTo(val2) < 0)
                                        return val;
                                    return val2;
                                case DataOperation.Sum:
                                    return val || val2;
                            }
                        }
                        break;
                    case ElementFieldType.ENTIER:
                    case ElementFieldType.REEL:
                    case ElementFieldType.REEL3:
                    case ElementFieldType.MONETAIRE:
                    case ElementFieldType.POURCENT:
                    case ElementFieldType.RATIO:
                        {
                            // Numbers are compared and added as Decimal whatever their stored
                            // type, so integer and money values come back as Decimal after the
                            // first merge.
                            Decimal val = Convert.ToDecimal(operand1);
                            Decimal val2 = Convert.ToDecimal(operand2);
                            switch (operation)
                            {
                                // Avg halves each pair instead of keeping a count: merging 10 and
                                // 20 gives 15, and merging a further 30 gives (15 + 30) / 2 =
                                // 22.5.
                                case DataOperation.Avg:
                                    return (val + val2) / 2m;
                                case DataOperation.Max:
                                    if (val.CompareTo(val2) > 0)
                                        return val;
                                    return val2;
                                case DataOperation.Min:
                                    if (val.CompareTo(val2) < 0)
                                        return val;
                                    return val2;
                                // Count adds the two values, so partial counts from several rows
                                // or sources add up: 3 then 4 gives 7.
                                case DataOperation.Sum:
                                case DataOperation.Count:
                                    return val + val2;
                            }
                        }
                        break;
                    // Every other type, text included, is handled as strings. String.CompareTo is
                    // culture-sensitive, so Max and Min follow the current culture's ordering.
                    default:
                        {
                            String val = Convert.ToString(operand1);
                            String val2 = Convert.ToString(operand2);
                            switch (operation)
                            {
                                case DataOperation.Max:
                                    if (val.CompareTo(val2) > 0)
                                        return val;
                                    return val2;
                                case DataOperation.Min:
                                    if (val.CompareTo(val2) < 0)
                                        return val;
                                    return val2;
                                // Sum joins text with a comma: "A" then "B" gives "A, B". Avg and
                                // Count give null.
                                case DataOperation.Sum:
                                    return val + ", " + val2;
                            }
                        }
                        break;
                }
                return null;
            }

            /// <summary>
            /// Folds one result row of query queryIndex into this wrapper. For each candidate
            /// composante, every source that belongs to this query supplies data[FieldIndex] for
            /// the main slot. When the composante is detailed, the source also supplies the next
            /// Count columns for the detail slots. A null or DBNull main value leaves the slot
            /// unchanged, and the detail columns of that source are then skipped as well.
            /// </summary>
            public void Merge(int queryIndex, SqlFieldDataComposante[] defs, Object[] data)
            {
                // Takes the connector's fetch lock. The fetch methods already hold it on the same
                // thread, and Monitor locks are re-entrant, so this does not block them.
                lock (_ParentConnector._FetchSyncObj)
                {
                    foreach (SqlFieldDataComposante def in defs)
                    {
                        foreach (DataSourceId iDataSourceId in def.Sources)
                        {
                            // A composante can have sources in several queries; only the source
                            // that belongs to the query which produced this row is read.
                            if (queryIndex == iDataSourceId.QueryIndex)
                            {
                                Object newValue = data[iDataSourceId.FieldIndex];
                                if (newValue != null
                                    && !(newValue is DBNull))
                                {
                                    // The first non-null value is stored as read, so Operation
                                    // only runs from the second value on.
                                    if (_Data[def.DataIndex] == null)
                                    {
                                        _Data[def.DataIndex] = newValue;
                                    }
                                    else
                                    {
                                        _Data[def.DataIndex] = Operation(def.Operation, def.Element.Type, _Data[def.DataIndex], newValue);
                                    }
                                    if (def.Parent.DetailedData != null)
                                    {
                                        Object[] indexedData = _IndicedData[def.Parent.DetailedData.IndexDetail];
                                        for (Int32 i = 0; i < def.Parent.DetailedData.Count; i++)
                                        {
                                            // Detail columns follow the main column of the same
                                            // source. With the main value at FieldIndex 1 and
                                            // three detail keys, the detail values are read from
                                            // columns 2, 3 and 4, in the order OnInit added them.
                                            // A null detail value is stored as it is in an empty
                                            // slot.
                                            Object newIndexedValue = data[iDataSourceId.FieldIndex + i + 1];
                                            if (indexedData[i] == null)
                                            {
                                                indexedData[i] = newIndexedValue;
                                            }
                                            else
                                            {
                                                indexedData[i] = Operation(def.Operation, def.Element.Type, indexedData[i], newIndexedValue);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Position of a composante value in the built queries: the query number passed to
        /// SQLSelectQuery in OnInit, and the column number within that query's result row, where
        /// column 0 is the join key.
        /// </summary>
        struct DataSourceId
        {
            public Int32 QueryIndex;
            public Int32 FieldIndex;
            public DataSourceId(Int32 queryIndex, Int32 fieldIndex)
            {
                QueryIndex = queryIndex;
                FieldIndex = fieldIndex;
            }
            /// <summary>
            /// Tells whether any source comes from the given query. OnFetchDatas and OnFetchTotal
            /// use it to pick the composantes worth passing to Merge.
            /// </summary>
            public static Boolean Contains(Int32 queryIndex, IEnumerable<DataSourceId> sources)
            {
                foreach (DataSourceId iDataSourceId in sources)
                {
                    if (iDataSourceId.QueryIndex == queryIndex)
                        return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Composante type created by OnCreateComposante; it adds the record of where the
        /// composante's values come from.
        /// </summary>
        class SqlFieldDataComposante
            : FieldDataComposante
        {
            /// <summary>
            /// Filled by OnInit, with one entry per query column that selects this composante. An
            /// empty list after OnInit means the field is not queried, and its values stay null.
            /// </summary>
            public List<DataSourceId> Sources = new List<DataSourceId>();
            internal SqlFieldDataComposante(FieldDataComposante originalComposante) : base(originalComposante) { }
        }

        /// <summary>
        /// Texte à remplacer dans les requêtes et son remplacement
        /// </summary>
        public class ChampsRemplacement
        {
            public readonly String ARemplacer = "";
            public readonly String EstRemplacer = "";
            /// <summary>
            /// The pair is applied as a plain text replacement at the end of OnExecuteQuery. Both
            /// parts are stored lower-cased, and String.Replace is case-sensitive, so only
            /// lower-case occurrences in a query are found.
            /// </summary>
            public ChampsRemplacement(String ARemplacer, String EstRemplacer)
            {
                this.ARemplacer = ARemplacer.ToLower();
                this.EstRemplacer = EstRemplacer.ToLower();
            }
        }
        #endregion
        #region GenericConnector overload

        /// <summary>
        /// -1 until the key query has run; after that, the number of distinct row keys found, which
        /// is the full length that the fetch window pages through.
        /// </summary>
        public override int TotalRows
        {
            get { return _GoalsPrimaryKeys == null ? -1 : _GoalsPrimaryKeys.Count; }
        }
        /// <summary>
        /// Clef de verrouillage lors de la récupération des données
        /// </summary>
        private readonly Object _FetchSyncObj = new Object();
        /// <summary>
        /// Constructeur de la classe
        /// </summary>
        /// <param name="library">
        /// Librairie qui contient les éléments que cet interpréteur doit manipuler
        /// </param>
        /// <param name="userRights">
        /// Droits que l'utilisateur à sur le domaine
        /// </param>
        /// <param name="Remplaces">
        /// Liste des textes à remplacer dans les requêtes
        /// </param>
        public SqlConnector(EMElementLibrary library, Rights userRights, List<ChampsRemplacement> Remplaces)
            : base(library, userRights)
        {
            // May be null, in which case OnExecuteQuery applies no text replacements.
            _Remplaces = Remplaces;
        }

        /// <summary>
        /// Création d'une composante du type du connecteur
        /// </summary>
        /// <param name="primaryDefinition">
        /// Définition d'où créer la composante
        /// </param>
        /// <returns>Une composante spécifique à ce connecteur</returns>
        protected override FieldDataComposante OnCreateComposante(FieldDataComposante primaryDefinition)
        {
            // Every composante made for this connector is a SqlFieldDataComposante. OnInit and the
            // fetch delegates rely on this type to record and look up Sources.
            return new SqlFieldDataComposante(primaryDefinition);
        }

        /// <summary>
        /// Invalidation the cache
        /// </summary>
        public override void InvalidateCache()
        {
            // The lock keeps a fetch in progress from seeing the key list vanish midway. Clearing
            // _GoalsPrimaryKeys makes the next OnFetchDatas rerun the key query, and TotalRows
            // returns -1 until then.
            lock (_FetchSyncObj)
            {
                _GoalsPrimaryKeys = null;
                base.InvalidateCache();
            }
        }

        /// <summary>
        /// Traduction SQL des opération de fusion de données d'agrégats
        /// </summary>
        /// <param name="mode">
        /// Mode d'opération
        /// </param>
        /// <returns>
        /// le code SQL correspondant
        /// </returns>
        public static DataOperation AggregatModeToDataOperation(VReportAgregatMode mode)
        {
            // Maps report aggregate modes to merge operations; any mode without its own case falls
            // back to Unique, which keeps one value.
            switch (mode)
            {
                case VReportAgregatMode.AGMODE_AVG:
                    return DataOperation.Avg;
                case VReportAgregatMode.AGMODE_MAX:
                    return DataOperation.Max;
                case VReportAgregatMode.AGMODE_MIN:
                    return DataOperation.Min;
                case VReportAgregatMode.AGMODE_SUM:
                    return DataOperation.Sum;
            }
            return DataOperation.Unique;
        }

        /// <summary>
        /// Décodage du code de fusion des données sur la base de données
        /// </summary>
        /// <param name="operation">
        /// Opération d'agrégat à appliquer
        /// </param>
        /// <param name="argument">
        /// Champ sur lequel effectuer l'agrégation
        /// </param>
        /// <returns>
        /// Le morceau de code SQL correspondant à l'opération d'agrégat
        /// </returns>
        public static String GetSqlAggregate(DataOperation operation, String argument)
        {
            // A missing argument becomes the SQL literal null, so the column is still produced.
            if (argument == null || argument == "")
                return "null";

            switch (operation)
            {
                case DataOperation.Unique:
                    return String.Format("{0}", argument);

                case DataOperation.Max:
                    return String.Format("MAX({0})", argument);

                case DataOperation.Min:
                    return String.Format("MIN({0})", argument);

                case DataOperation.Sum:
                    return String.Format("SUM({0})", argument);

                case DataOperation.Avg:
                    return String.Format("AVG({0})", argument);

                // Count is sent as ARRAY_ACCUM over the argument; for windowed composantes, OnInit
                // wraps this in DCOUNT.
                case DataOperation.Count:
                    return String.Format("ARRAY_ACCUM({0})", argument);
            }
            // Reached only for DataOperation values that have no case above.
            throw new NotSupportedException(LoadPack.StringFormat("Méthode '{0}' de calcul de données inconnu", operation));
        }

        /// <summary>
        /// Function de replacement de certain element spécifiques à la base de données
        /// </summary>
        /// <param name="query">query</param>
        /// <returns>Le retour de la requête</returns>
        protected virtual String OnExecuteQuery(String query)
        {
            // Every query text passes through here just before it runs. First, optional sections
            // written as [{{name}}text] are kept as text when GetAutoFilterData gives a value for
            // the name, and removed otherwise. Then each remaining {{name}} is replaced by that
            // value's ToString, or by NULL when there is none. Last, the ChampsRemplacement pairs
            // are applied in list order. Example: "WHERE a = 1[{{x}} AND b = {{x}}]" with x = 5
            // becomes "WHERE a = 1 AND b = 5", and without x it becomes "WHERE a = 1".
            String autoFilterRegexBase = @"\{\{(?<no>[0-9a-zA-Z-_]+)\}\}";
            String newQuery = query;
            // The bracket pattern stops at the first closing bracket, so the text of an optional
            // section cannot itself contain a ']' character.
            Regex regexInsert = new Regex(@"\[" + autoFilterRegexBase + @"(?<c>[^\]]*)\]", RegexOptions.Compiled);
            foreach (System.Text.RegularExpressions.Match match in regexInsert.Matches(newQuery))
            {
                // String.Replace substitutes every identical occurrence at once. A section
                // repeated in the query is therefore resolved on its first match, and later
                // matches of it find nothing left to replace.
                if (GetAutoFilterData(match.Groups["no"].Value) == null)
                {
                    newQuery = newQuery.Replace(match.Value, "");
                }
                else
                {
                    newQuery = newQuery.Replace(match.Value, match.Groups["c"].Value);
                }
            }
            // Runs after the sections are resolved, so markers inside kept sections are filled in
            // too. Values are inserted as their ToString text, without added quotes.
            Regex regexAutoFilters = new Regex(autoFilterRegexBase, RegexOptions.Compiled);
            foreach (System.Text.RegularExpressions.Match match in regexAutoFilters.Matches(newQuery))
            {
                String autoFilterResult = "";
                object obj = GetAutoFilterData(match.Groups["no"].Value);
                if (obj != null)
                {
                    autoFilterResult = obj.ToString();
                }
                else
                {
                    // A missing value is written as the SQL keyword NULL, so no {{name}} marker is
                    // left in the query sent to the database.
                    autoFilterResult = "NULL";
                }
                newQuery = newQuery.Replace(match.Value, autoFilterResult);
            }

            if (_Remplaces != null)
            {
                foreach (ChampsRemplacement replace in _Remplaces)
                {
                    // Applied last, so the replacements also act on text inserted from the
                    // auto-filter values.
                    newQuery = newQuery.Replace(replace.ARemplacer, replace.EstRemplacer);
                }
            }

            return newQuery;
        }

        /// <summary>
        /// Definition du connecteur de création de données à partir des données source. Au cas pas cas les sources sont des requêtes SQL
        /// mais dans le cas générique ce sera modifié par connecteur.
        /// </summary>
        /// <param name="context">
        /// Contexte d'exécution donnant la source de données et les informations propres à l'utilisateur
        /// </param>
        /// <param name="library">
        /// Librairie d'où récupérer les éléments
        /// </param>
        protected override void OnInit(ContexteMetier context, EMElementLibrary library)
        {
            // Runs the base initialisation first; GlobalDefinition, _Details and DataComposantes
            // are read only after it.
            base.OnInit(context, library);

            #region SQLForm entités Detail de la classe abre de traitement
            InfoTables tableSchema = context.Pool.BaseSchema;
            Boolean primaryFlagEncountered = false;
            // Ensures at least one primary source: if no From is flagged Primary, the first one
            // becomes primary. Both the detail lookup here and the row key query in OnFetchDatas
            // use only primary sources.
            foreach (ConnectorDesc.From from_ in GlobalDefinition.FromQueries)
            {
                if (!primaryFlagEncountered && from_.Primary)
                    primaryFlagEncountered = true;
            }
            if (!primaryFlagEncountered && GlobalDefinition.FromQueries.Length > 0)
            {
                GlobalDefinition.FromQueries[0].Primary = true;
            }
            // Detail breakdown: for every valid detailed field, reads which detail values exist so
            // that each can get its own column in the queries built below. The values are
            // registered with CreateKeyIndice, and their number fixes the array sizes used by
            // SqlMetierDataWrapper.
            if (_Details != null)
            {
                foreach (DetailedDataInfo detailInfo in _Details.Values)
                {
                    if (detailInfo.DetailField.IsValid)
                    {
                        StringBuilder existsQueryBuilder = new StringBuilder();
                        List<String> availableGrids = null;
                        Boolean orderableQuery = false;
                        // A custom SQL text takes the place of the generated lookup. It goes
                        // through OnExecuteQuery, and its first column supplies the detail values.
                        if (detailInfo.CustomSQL != null && detailInfo.CustomSQL != "")
                        {
                            existsQueryBuilder.Append(OnExecuteQuery(detailInfo.CustomSQL));
                        }
                        else
                        {
                            // One lookup per primary source, combined with UNION so that a value
                            // present in several sources is collected once.
                            foreach (ConnectorDesc.From from_ in GlobalDefinition.FromQueries)
                            {
                                if (from_.Primary)
                                {
                                    // Cache that resolves element expressions against this
                                    // source's join; the same cache object is passed to every
                                    // EquivalentSQLFieldFor call for this source.
                                    EMSQLField.EquivalentCache fromCache = EMSQLField.PrepareEquivalentSQLFieldFor(from_.Join);
                                    String existsFieldGoal = null;
                                    // This detail element takes the grid route. Instead of reading
                                    // detail values directly, it collects libtaille.no_libtaille
                                    // codes and resolves them in a second query below. Once
                                    // availableGrids exists, later primary sources take the same
                                    // route.
                                    if (detailInfo.DetailField.Element.UID == "{bf3f6e05-8e02-4246-bee7-3e7713b55e17}" || availableGrids != null)
                                    {
                                        EMSQLField sizeLibField = new EMSQLField("libtaille.no_libtaille");
                                        existsFieldGoal = sizeLibField.EquivalentSQLFieldFor(tableSchema, "", fromCache);
                                        // A null result means this source's join cannot provide
                                        // the field, and the source adds nothing to the lookup.
                                        if (existsFieldGoal != null)
                                        {
                                            availableGrids = new List<String>();
                                            SQLSelectQuery query = new SQLSelectQuery(0);
                                            query.AddSelectField(existsFieldGoal);
                                            query.FromClause = from_.Join;
                                            if (from_.Where != "" && from_.Where != null)
                                            {
                                                if (query.WhereClause != "")
                                                    query.WhereClause += " AND ";
                                                query.WhereClause += "(" + from_.Where + ")";
                                            }
                                            if (existsQueryBuilder.Length > 0)
                                                existsQueryBuilder.Append(" UNION ");
                                            // Substring(6) drops the first six characters of the
                                            // generated text so that "SELECT DISTINCT" takes the
                                            // place of its opening keyword, removing repeated
                                            // values before the UNION.
                                            existsQueryBuilder.Append("(SELECT DISTINCT" + OnExecuteQuery(query.Query).Substring(6));
                                            existsQueryBuilder.Append(")");
                                        }
                                    }
                                    else
                                    {
                                        existsFieldGoal = detailInfo.DetailField.Element.EquivalentSQLFieldFor(tableSchema, "", fromCache);
                                        // Here an absent field is reported as the text "null", not
                                        // as a null reference; such a source contributes no
                                        // lookup.
                                        if (existsFieldGoal != "null")
                                        {
                                            SQLSelectQuery query = new SQLSelectQuery(0);
                                            query.AddSelectField(existsFieldGoal);
                                            query.FromClause = from_.Join;
                                            // For text details with a label query, the label
                                            // query, united with one row of nulls, is left-joined
                                            // on the detail value. The detail value stays in
                                            // column 0, the only column the reader below uses;
                                            // ordre and libelle are selected so that the final
                                            // ORDER BY can use them.
                                            if (detailInfo.DetailField.Element.Type == ElementFieldType.TEXTE && detailInfo.DetailField.LibQuerySelected != null)
                                            {
                                                StringBuilder orderQueryJointured = new StringBuilder();
                                                orderQueryJointured.Append(" LEFT JOIN (SELECT null AS ref, null AS ordre, null AS libelle UNION (");
                                                orderQueryJointured.Append(detailInfo.DetailField.LibQuerySelected.SQLQuery);
                                                orderQueryJointured.Append(")) AS orderQuery ON (orderQuery.ref = ");
                                                orderQueryJointured.Append(existsFieldGoal);
                                                orderQueryJointured.Append(")");
                                                query.FromClause += orderQueryJointured.ToString();
                                                query.AddSelectField("orderQuery.ordre");
                                                query.AddSelectField("orderQuery.libelle");
                                                orderableQuery = true;
                                            }
                                            if (from_.Where != "" && from_.Where != null)
                                            {
                                                if (query.WhereClause != "")
                                                    query.WhereClause += " AND ";
                                                query.WhereClause += "(" + from_.Where + ")";
                                            }
                                            if (existsQueryBuilder.Length > 0)
                                                existsQueryBuilder.Append(" UNION ");
                                            existsQueryBuilder.Append("(SELECT DISTINCT" + OnExecuteQuery(query.Query).Substring(6));
                                            existsQueryBuilder.Append(")");
                                        }
                                    }
                                }
                            }
                        }
                        if (existsQueryBuilder.Length > 0)
                        {
                            // The ORDER BY at the end applies to the whole UNION. The registration
                            // order of detail values, and therefore their column order, then
                            // follows the label query's ordre and then libelle.
                            if (orderableQuery)
                                existsQueryBuilder.Append(" ORDER BY orderQuery.ordre, orderQuery.libelle");
                            SQLDirectReader existsReader = new SQLDirectReader(context.Pool, existsQueryBuilder.ToString());
                            existsReader.DatasTraitment += delegate(SQLDirectReader reader, SQLReaderResult result)
                                {
                                    // Grid route: every no_libtaille code is collected as text for
                                    // the second query. Ordinary route: each value of column 0
                                    // becomes a detail key until _NbDetailMax is reached. With 55
                                    // distinct values, only the first 40 get columns, and the rest
                                    // read back as null through GetElement.
                                    if (availableGrids != null)
                                    {
                                        while (result.DataReader.Read())
                                        {
                                            availableGrids.Add(result.DataReader.GetString(0));
                                        }
                                    }
                                    else
                                    {
                                        Int32 nbDetailsFound = 0;
                                        while (result.DataReader.Read())
                                        {
                                            detailInfo.CreateKeyIndice(result.DataReader.GetValue(0));
                                            if (++nbDetailsFound >= _NbDetailMax)
                                                break;
                                        }
                                    }
                                };
                            existsReader.Execute(context.ProgressTraitment);
                            // Second step of the grid route. The collected codes are resolved to
                            // the distinct ordre values of libtaille rows whose libelle is neither
                            // empty nor '.', in ascending order, and those integers become the
                            // detail keys with no cap. When no code was found, no key is
                            // registered.
                            if (availableGrids != null && availableGrids.Count > 0)
                            {
                                SQLDirectReader gridsReader = new SQLDirectReader(context.Pool,
                                    "SELECT distinct ordre FROM libtaille WHERE libelle <> '' AND libelle <> '.' AND no_libtaille IN ("
                                    + StringSQL.GenerationIN(availableGrids) + ") ORDER BY ordre");
                                gridsReader.DatasTraitment += delegate(SQLDirectReader reader, SQLReaderResult result)
                                    {
                                        while (result.DataReader.Read())
                                        {
                                            detailInfo.CreateKeyIndice(result.DataReader.GetInt32(0));
                                        }
                                    };
                                gridsReader.Execute(context.ProgressTraitment);
                            }
                        }
                    }
                }
            }
            #endregion

            #region Fetching the data structure from primary schema

            // Query construction, with one SELECT per From source. Column 0 is the source's
            // JoinField. Each composante taken by this source then adds one aggregated column and,
            // if detailed, one column per detail key. columnOffset tracks the next free column, so
            // the DataSourceId positions match what Merge reads.
            List<SQLSelectQuery> tmpSQLQueries = new List<SQLSelectQuery>();
            foreach (ConnectorDesc.From from_ in GlobalDefinition.FromQueries)
            {
                Int32 columnOffset = 1;
                EMSQLField.EquivalentCache fromCache = EMSQLField.PrepareEquivalentSQLFieldFor(from_.Join);
                // The number given here is the query's position in tmpSQLQueries. It is recorded
                // as DataSourceId.QueryIndex, which the fetch methods compare with the query's
                // UID.
                SQLSelectQuery query = new SQLSelectQuery(tmpSQLQueries.Count);
                #region Construction de la requête
                //configuration du select
                query.AddSelectField(from_.JoinField);
                //configuration du from
                query.FromClause = from_.Join;

                // The source's own WHERE is wrapped in parentheses before being joined with AND,
                // so an OR inside it cannot widen the other conditions.
                if (from_.Where != "" && from_.Where != null)
                {
                    if (query.WhereClause != "")
                        query.WhereClause += " AND ";
                    query.WhereClause += "(" + from_.Where + ")";
                }

                #endregion
                #region Ajoute des champs de la requête recherchés
                // Collects the partition and window ordering expressions of every windowed
                // composante in this query. They are appended as extra columns after all
                // composante columns, so they shift no recorded position.
                HashSet<String> windowOrderingFields = null;
                //On parcour les champs recherchés
                foreach (FieldDataComposante def_ in DataComposantes.Values)
                {
                    if (def_ is SqlFieldDataComposante)
                    {
                        SqlFieldDataComposante def = (SqlFieldDataComposante)def_;
                        //On verifie la zone concernée
                        String fromIds = "," + def.Parent.OriginalDefinition.RequestId.Replace(" ", "") + ",";

                        // RequestId lists the From ids a composante may use. Spaces are removed
                        // and the list is wrapped in commas so that ids match whole: "1, 3"
                        // becomes ",1,3," and matches only sources 1 and 3, while "*" matches all.
                        // An empty list matches only while the composante has no source yet, so it
                        // is taken by the first source able to provide it.
                        if (fromIds.Contains(",*,") || fromIds.Contains("," + from_.Id + ",") || (fromIds == ",," && def.Sources.Count == 0))
                        {
                            EMSQLElement element = def.Element;
                            if (element != null)
                            {
                                //Prise en compte des champs computed with
                                String field = element.EquivalentSQLFieldFor(tableSchema, "", fromCache);
                                // Fields that this source's join cannot express, and fields the
                                // user has no rights to, get no column and no source, so their
                                // values stay null.
                                if (field != null && field != "null" && def.Parent.Rights)
                                {
                                    String aggregat;
                                    // Records the column before it is added; columnOffset then
                                    // points past it.
                                    def.Sources.Add(new DataSourceId(tmpSQLQueries.Count, columnOffset++));
                                    // Marker text around which the filter wrapping and the
                                    // aggregate are built before it is swapped for the real field
                                    // expression. Building around the marker lets the same wrapped
                                    // aggregate be reused for each detail column, with a different
                                    // inner expression.
                                    String constant = "***[[{{//@@0@@//}}]]***";
                                    String sqlField = constant;
                                    // A per-field SQL filter keeps the value only on rows that
                                    // satisfy it, so the aggregate ignores the other rows: SUM
                                    // over CASE WHEN (f) THEN x ELSE null END.
                                    if (def.Parent.OriginalDefinition.SQLFilter != null && def.Parent.OriginalDefinition.SQLFilter != "")
                                    {
                                        sqlField = "CASE WHEN (" + def.Parent.OriginalDefinition.SQLFilter + ") THEN " + sqlField + " ELSE null END";
                                    }
                                    // An XML filter is turned into SQL by UserFilterComponent
                                    // against this source's FROM clause and applied the same way.
                                    // When it yields no SQL, the value is left unfiltered.
                                    if (def.Parent.OriginalDefinition.XMLFilter != null && def.Parent.OriginalDefinition.XMLFilter != "")
                                    {
                                        UserFilterComponent userFilter = new UserFilterComponent(context.Pool, context.UserParams, null);
                                        userFilter.FilterQuery("FROM " + from_.Join);
                                        userFilter.XMLFilter = def.Parent.OriginalDefinition.XMLFilter;
                                        if (userFilter.SQLFilter != "")
                                            sqlField = "CASE WHEN (" + userFilter.SQLFilter + ") THEN " + sqlField + " ELSE null END";
                                    }

                                    // Example with no window and no filters: Sum gives
                                    // SUM(marker), which becomes SUM(t.qty) once the marker is
                                    // replaced by the field t.qty.
                                    aggregat = GetSqlAggregate(def.Operation, sqlField);
                                    // Windowed composantes: the grouped aggregate is wrapped in a
                                    // window function partitioned and ordered by the configured
                                    // fields. Sum partitioned by w gives SUM(SUM(x))
                                    // OVER(PARTITION BY w). Unique gives MIN(MIN(x)) OVER(...),
                                    // and Count gives DCOUNT(ARRAY_ACCUM(x)) OVER(...).
                                    if ((def.Parent.OriginalDefinition.WindowedBy != null && def.Parent.OriginalDefinition.WindowedBy.Length > 0)
                                        || (def.Parent.OriginalDefinition.WindowOrderedBy != null && def.Parent.OriginalDefinition.WindowOrderedBy.Length > 0))
                                    {
                                        StringBuilder partitionClause = new StringBuilder();
                                        StringBuilder orderClause = new StringBuilder();
                                        if (def.Parent.OriginalDefinition.WindowedBy != null && def.Parent.OriginalDefinition.WindowedBy.Length > 0)
                                        {
                                            foreach (ConnectorDesc.WindowField windowField in def.Parent.OriginalDefinition.WindowedBy)
                                            {
                                                if (windowField != null)
                                                {
                                                    // Window fields that are invalid, or that this
                                                    // source's join cannot express, are skipped. A comma
                                                    // is written before each kept field, and the leading
                                                    // one is removed below.
                                                    ComputedField windowingField = new ComputedField(library, windowField.UID, null, windowField.CustomElement);
                                                    String windSql;
                                                    if (windowingField.IsValid
                                                        && (windSql = windowingField.Element.EquivalentSQLFieldFor(tableSchema, "", fromCache)) != "null")
                                                    {
                                                        partitionClause.Append(", ");
                                                        partitionClause.Append(windSql);
                                                        if (windowOrderingFields == null)
                                                            windowOrderingFields = new HashSet<string>();
                                                        windowOrderingFields.Add(windSql);
                                                    }
                                                }
                                            }
                                        }
                                        if (def.Parent.OriginalDefinition.WindowOrderedBy != null && def.Parent.OriginalDefinition.WindowOrderedBy.Length > 0)
                                        {
                                            foreach (ConnectorDesc.SortingField sortingField in def.Parent.OriginalDefinition.WindowOrderedBy)
                                            {
                                                if (sortingField != null)
                                                {
                                                    // Sort fields take the same path as partition
                                                    // fields; only their SQL expression is appended to
                                                    // the OVER ordering.
                                                    SComputedField windowingField = new SComputedField(library, sortingField.UID, sortingField.LibUID, sortingField.CustomElement, sortingField.Ascending);
                                                    String windSql;
                                                    if (windowingField.IsValid
                                                        && (windSql = windowingField.Element.EquivalentSQLFieldFor(tableSchema, "", fromCache)) != "null")
                                                    {
                                                        orderClause.Append(", ");
                                                        orderClause.Append(windSql);
                                                        if (windowOrderingFields == null)
                                                            windowOrderingFields = new HashSet<string>();
                                                        windowOrderingFields.Add(windSql);
                                                    }
                                                }
                                            }
                                        }
                                        // If every window field was skipped, the plain aggregate
                                        // is kept.
                                        if (partitionClause.Length > 0 || orderClause.Length > 0)
                                        {
                                            StringBuilder partitionQuery = new StringBuilder();
                                            switch (def.Operation)
                                            {
                                                case DataOperation.Unique:
                                                    partitionQuery.Append("MIN(MIN(" + aggregat + "))");
                                                    break;
                                                case DataOperation.Count:
                                                    partitionQuery.Append("DCOUNT(" + aggregat + ")");
                                                    break;
                                                default:
                                                    partitionQuery.Append(GetSqlAggregate(def.Operation, aggregat));
                                                    break;
                                            }
                                            partitionQuery.Append(" OVER(");
                                            if (partitionClause.Length > 0)
                                            {
                                                // Remove(0, 2) strips the leading ", " that the
                                                // first appended field brought.
                                                partitionClause.Remove(0, 2);
                                                partitionQuery.Append("PARTITION BY ");
                                                partitionQuery.Append(partitionClause);
                                            }
                                            if (orderClause.Length > 0)
                                            {
                                                orderClause.Remove(0, 2);
                                                partitionQuery.Append(" ORDER BY ");
                                                partitionQuery.Append(orderClause);
                                            }
                                            partitionQuery.Append(")");
                                            aggregat = partitionQuery.ToString();
                                        }
                                    }

                                    //On ajoute le champ recherché
                                    query.AddSelectField(aggregat.Replace(constant, field));

                                    // After the main column, which was added just above, comes one
                                    // column per registered detail key: the same aggregate over
                                    // CASE WHEN (detail = 'key') THEN field ELSE NULL END, with
                                    // any quotes in the key doubled. For a Sum field with keys 38
                                    // and 40, this adds SUM(CASE WHEN (d = '38') THEN x ELSE NULL
                                    // END) and then the same for '40'. Merge reads these columns
                                    // by position, right after the main column.
                                    if (def.Parent.OriginalDefinition.DetailBy != null && _Details.ContainsKey(def.Parent.OriginalDefinition.UID))
                                    {
                                        DetailedDataInfo detailInfo = _Details[def.Parent.OriginalDefinition.UID];
                                        if (detailInfo != null)
                                        {
                                            String detailField = detailInfo.DetailField.Element.EquivalentSQLFieldFor(tableSchema, "", fromCache);
                                            foreach (Object detailInst in detailInfo)
                                            {
                                                query.AddSelectField(aggregat.Replace(constant, "CASE WHEN (" + detailField + " = '" + detailInst.ToString().Replace("'", "''") + "') THEN " + field + " ELSE NULL END"));
                                                // Each detail column moves the offset on, so the
                                                // next composante's source points past all of them.
                                                columnOffset += 1; // 1 pour la source et un par detail
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion
                if (query.FieldCounts > 0)
                {
                    if (windowOrderingFields != null && windowOrderingFields.Count > 0)
                    {
                        String[] fieldsDirty = new String[windowOrderingFields.Count];
                        windowOrderingFields.CopyTo(fieldsDirty);
                        query.AddSelectField(fieldsDirty);
                    }
                    tmpSQLQueries.Add(query);
                }

            }
            // Set once per OnInit. The fetch methods iterate this array, and the only thing they
            // change on its queries is SecondWhereClause.
            _CompleteQueries = tmpSQLQueries.ToArray();
            #endregion

        }

        /// <summary>
        /// Recupération des données à partir d'une source donnée.
        /// </summary>
        /// <param name="context">
        /// Contexte donnant la source d'où il faut récupérer les données
        /// </param>
        /// <param name="start">Position à laquelle partir pour récupérer les données dans la liste.</param>
        /// <param name="len">
        /// Quantité de données à récupérer du schema.
        /// </param>
        /// <returns>Flux de données récupérées</returns>
        protected override List<MetierData> OnFetchDatas(ContexteMetier context, Int32 start, Int32 len)
        {
            // Returns wrappers for rows start to start+len-1 in sorted key order, each filled from
            // every built query. The key order is computed once and cached in _GoalsPrimaryKeys;
            // the data queries run on every call, restricted to the keys of the requested page.
            List<MetierData> datas = new List<MetierData>();

            // Routes each result row to its wrapper by the row key in column 0.
            Dictionary<Object, SqlMetierDataWrapper> loadedDataIndexed = new Dictionary<object, SqlMetierDataWrapper>();
            lock (_FetchSyncObj)
            {

                // One pooled connection serves the key query and all data queries. It is handed
                // back in the finally block even when a query fails.
                IDbConnection pooledConnection = context.Pool.GetConnection(context.ProgressTraitment);
                try
                {
                    #region Getting primary fetch to known about goals
                    // Key query, skipped while a key list from an earlier call is still cached.
                    if (_GoalsPrimaryKeys == null)
                    {
                        _GoalsPrimaryKeys = new List<Object>();
                        if (GlobalDefinition.FromQueries.Length > 0)
                        {
                            //On verifie pour la première tables des methodes d'overload de la récupération des données
                            if (GlobalDefinition.FromQueries[0].JoinField == "1")
                            {
                                // When the first source's join field is the constant 1, the key
                                // list is just the value 1 and no key query runs; the data queries
                                // then skip their key restriction.
                                _GoalsPrimaryKeys.Add(1);
                            }
                            else
                            {
                                // Builds one SELECT DISTINCT per primary source, holding the join
                                // key, then one sortingN column per sort field, then a final
                                // sortingN that repeats the join key, and unites them. Giving
                                // every branch the same aliases lets the closing ORDER BY name
                                // them. With one sort field: SELECT DISTINCT k, s AS sorting0, k
                                // AS sorting1 FROM ... UNION ... ORDER BY sorting0 ASC, sorting1
                                // ASC.
                                StringBuilder unionQuery = new StringBuilder();
                                foreach (ConnectorDesc.From from_ in GlobalDefinition.FromQueries)
                                {
                                    if (from_.Primary)
                                    {
                                        StringBuilder query = new StringBuilder();
                                        StringBuilder fromClause = new StringBuilder();
                                        query.Append("SELECT DISTINCT ");
                                        query.Append(from_.JoinField);
                                        fromClause.Append(" FROM ");
                                        fromClause.Append(from_.Join);
                                        // Numbers the sorting aliases. Every branch of the
                                        // sort-field loop, the catch included, adds exactly one
                                        // column, so the final join-key column gets the same
                                        // number that the ORDER BY below computes on its own.
                                        Int32 fieldIndex = 0;
                                        if (SortingFields != null)
                                        {
                                            EMSQLField.EquivalentCache fromCache = EMSQLField.PrepareEquivalentSQLFieldFor(from_.Join);
                                            foreach (SComputedField sortingField in SortingFields)
                                            {
                                                String sqlField = sortingField.Element.EquivalentSQLFieldFor(context.Pool.BaseSchema, "", fromCache);
                                                // Sort fields with no label query, or whose
                                                // expression is unavailable here, sort on their raw
                                                // expression; a "null" expression gives every row
                                                // the same sort value.
                                                if (sortingField.LibQuerySelected == null)
                                                {
                                                    query.AppendFormat(", {0} AS sorting{1}", sqlField, fieldIndex++);
                                                }
                                                else if (sqlField == "null")
                                                {
                                                    query.AppendFormat(", {0} AS sorting{1}", sqlField, fieldIndex++);
                                                }
                                                else
                                                {
                                                    try
                                                    {
                                                        // Sort by label: the label query's first three
                                                        // top-level select columns are read as key, value
                                                        // and default, and its FROM part is reused. Column
                                                        // boundaries are found on a masked copy in which
                                                        // text inside parentheses is replaced by x, so
                                                        // commas in function calls are not taken for
                                                        // separators. "SELECT a, f(b, c), d FROM t" masks to
                                                        // "select a, f(xxxx), d from t", which gives key
                                                        // "a", value " f(b, c)" and default " d".
                                                        String joinSourceQuery = sortingField.LibQuerySelected.SQLQuery.Trim(' ', '\n', '\r');
                                                        StringBuilder joinSourceQueryMaskedBuilder = new StringBuilder();
                                                        Int32 parenthesisIndentation = 0;
                                                        foreach (Char c in joinSourceQuery)
                                                        {
                                                            switch (c)
                                                            {
                                                                case '(':
                                                                    parenthesisIndentation++;
                                                                    break;
                                                                case ')':
                                                                    parenthesisIndentation--;
                                                                    break;
                                                            }
                                                            if (parenthesisIndentation == 0
                                                                || (c == '(' && parenthesisIndentation == 1))
                                                                joinSourceQueryMaskedBuilder.Append(c);
                                                            else
                                                                joinSourceQueryMaskedBuilder.Append('x');
                                                        }
                                                        // Masking replaces characters one for one, so
                                                        // positions found in the lower-cased masked copy
                                                        // index the original text directly.
                                                        String joinSourceQueryMasked = joinSourceQueryMaskedBuilder.ToString().ToLower();
                                                        Int32 startOfFields = joinSourceQueryMasked.IndexOf("select ") + "select ".Length;
                                                        Int32 endOfFields = joinSourceQueryMasked.IndexOf(" from ");
                                                        String joinKey = null, joinValue = null, defaultValue = null;
                                                        Int32 startOffset = startOfFields, endOffset = startOfFields;
                                                        endOffset = joinSourceQueryMasked.IndexOf(',', startOffset);
                                                        if (endOffset < 0)
                                                            endOffset = endOfFields;
                                                        joinKey = joinSourceQuery.Substring(startOffset, endOffset - startOffset);
                                                        startOffset = endOffset + 1;
                                                        endOffset = joinSourceQueryMasked.IndexOf(',', startOffset);
                                                        if (endOffset < 0)
                                                            endOffset = endOfFields;
                                                        joinValue = joinSourceQuery.Substring(startOffset, endOffset - startOffset);
                                                        startOffset = endOffset + 1;
                                                        endOffset = joinSourceQueryMasked.IndexOf(',', startOffset);
                                                        if (endOffset < 0)
                                                            endOffset = endOfFields;
                                                        defaultValue = joinSourceQuery.Substring(startOffset, endOffset - startOffset);
                                                        startOffset = endOffset + 1;
                                                        // The FROM part keeps the label query's original
                                                        // case and everything after its select list.
                                                        String tablesClause = joinSourceQuery.Substring(endOfFields);
                                                        Filters.Extractor.TableFromQuery[] tables = FilterComponent.ExtractTablesFromQuery(tablesClause);
                                                        // Stays 0 when both the value and the default column
                                                        // start with '', so such a field does not change the
                                                        // order.
                                                        String formerResult = "0";
                                                        // When every table of the label query is already
                                                        // joined in this source, the value expression is
                                                        // used inline, with the label query's aliases
                                                        // renamed to this source's aliases. Otherwise it
                                                        // becomes a correlated subquery. The value column is
                                                        // preferred, and the default column is used when the
                                                        // value starts with ''.
                                                        if (fromCache.ContainsAll(tables))
                                                        {
                                                            if (joinValue.Trim().StartsWith("''"))
                                                            {
                                                                if (!defaultValue.Trim().StartsWith("''"))
                                                                {
                                                                    formerResult = defaultValue;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                formerResult = joinValue;
                                                            }
                                                            foreach (Filters.Extractor.TableFromQuery table in tables)
                                                            {
                                                                Filters.Extractor.TableFromQuery fromTable = fromCache.GetTable(table.Table);
                                                                formerResult = formerResult.Replace(table.Alias + ".", fromTable.Alias + ".");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // If the label query's first table has no alias, it
                                                            // is renamed sorting_<table> inside the subquery, so
                                                            // its columns refer to the subquery's own copy
                                                            // rather than to the same table in the outer FROM.
                                                            if (tables.Length > 0 && tables[0].Alias == tables[0].Table)
                                                            {
                                                                String focusedTable = tables[0].Table + ".";
                                                                String aliasedTable = "sorting_" + tables[0].Table + ".";
                                                                tablesClause = (new Regex(@"\b(" + focusedTable + @")\b")).Replace(tablesClause, aliasedTable);
                                                                tablesClause = (new Regex(@"\b(" + tables[0].Table + @")\b")).Replace(tablesClause, tables[0].Table + " AS sorting_" + tables[0].Table);
                                                                joinKey = joinKey.Replace(focusedTable, aliasedTable);
                                                                defaultValue = defaultValue.Replace(focusedTable, aliasedTable);
                                                                joinValue = joinValue.Replace(focusedTable, aliasedTable);
                                                            }
                                                            // The subquery reads the value, or the default, from
                                                            // the label row whose key equals the field: (SELECT
                                                            // value FROM ... WHERE key = field).
                                                            if (joinValue.Trim().StartsWith("''"))
                                                            {
                                                                if (!defaultValue.Trim().StartsWith("''"))
                                                                {
                                                                    StringBuilder aggregate = new StringBuilder();
                                                                    aggregate.Append("(SELECT ");
                                                                    aggregate.Append(defaultValue);
                                                                    aggregate.Append(" ");
                                                                    aggregate.Append(tablesClause);
                                                                    aggregate.Append(" WHERE ");
                                                                    aggregate.Append(joinKey);
                                                                    aggregate.Append(" = ");
                                                                    aggregate.Append(sqlField);
                                                                    aggregate.Append(")");
                                                                    formerResult = aggregate.ToString();
                                                                }
                                                            }
                                                            else
                                                            {
                                                                StringBuilder aggregate = new StringBuilder();
                                                                aggregate.Append("(SELECT ");
                                                                aggregate.Append(joinValue);
                                                                aggregate.Append(" ");
                                                                aggregate.Append(tablesClause);
                                                                aggregate.Append(" WHERE ");
                                                                aggregate.Append(joinKey);
                                                                aggregate.Append(" = ");
                                                                aggregate.Append(sqlField);
                                                                aggregate.Append(")");
                                                                formerResult = aggregate.ToString();
                                                            }
                                                        }
                                                        query.Append(", ");
                                                        query.Append(formerResult);
                                                        query.Append(" AS sorting");
                                                        query.Append(fieldIndex++);
                                                    }
                                                    catch
                                                    {
                                                        // Any failure while reading the label query, such as
                                                        // one with fewer than three columns, makes this
                                                        // branch sort the field on the constant 0.
                                                        query.AppendFormat(", 0 AS sorting{0}", fieldIndex++);
                                                    }
                                                }
                                            }
                                        }
                                        // The join key is the last sorting column, a tie-breaker
                                        // that keeps rows with equal sort values in key order.
                                        query.AppendFormat(", {0} AS sorting{1}", from_.JoinField, fieldIndex++);
                                        query.Append(fromClause);

                                        if (from_.Where != "" && from_.Where != null)
                                        {
                                            query.Append(" WHERE ");
                                            query.Append(from_.Where);
                                        }
                                        if (unionQuery.Length > 0)
                                            unionQuery.Append(" UNION ");
                                        unionQuery.Append(query);
                                    }
                                }
                                // Directions come from each sort field; the final join-key column
                                // is always ascending.
                                unionQuery.Append(" ORDER BY ");
                                Int32 fieldSortIndex = 0;
                                if (SortingFields != null)
                                {
                                    foreach (SComputedField sortingField in SortingFields)
                                    {
                                        unionQuery.Append("sorting");
                                        unionQuery.Append(fieldSortIndex++);
                                        unionQuery.Append(" ");
                                        unionQuery.Append(sortingField.Ascending ? "ASC" : "DESC");
                                        unionQuery.Append(", ");
                                    }
                                }
                                unionQuery.AppendFormat("sorting{0} ASC", fieldSortIndex);
                                // The key query runs through OnExecuteQuery like every other
                                // query, so auto-filter markers and replacements apply to it.
                                SQLDirectReader keysReader = new SQLDirectReader(pooledConnection, OnExecuteQuery(unionQuery.ToString()));
                                keysReader.DatasTraitment += delegate(SQLDirectReader reader, SQLReaderResult result)
                                    {
                                        // The same key can come back several times, from several
                                        // primary sources or with different sort values. Only its
                                        // first, best-sorted occurrence is kept, so each key
                                        // appears once and the Dictionary.Add below meets no
                                        // duplicate.
                                        HashSet<Object> indexedFetched = new HashSet<Object>();
                                        while (result.DataReader.Read())
                                        {
                                            Object newValue = result.DataReader.GetValue(0);
                                            if(indexedFetched.Add(newValue))
                                                _GoalsPrimaryKeys.Add(newValue);
                                        }
                                    };
                                keysReader.Execute(context.ProgressTraitment);
                            }
                        }
                    }
                    #endregion
                    //On crée les métiers data pour les index à récupérer
                    Int32 GoalsPrimaryKeysCount = _GoalsPrimaryKeys.Count;
                    // Page bounds: with 250 keys, start 100 and len 50, the loop covers keys 100
                    // to 149. A negative len takes every key from start on, and a start past the
                    // end gives an empty list.
                    if (len >= 0 && GoalsPrimaryKeysCount > start + len)
                        GoalsPrimaryKeysCount = start + len;
                    for (Int32 index = start; index < GoalsPrimaryKeysCount; index++)
                    {
                        Object goalKey = _GoalsPrimaryKeys[index];
                        SqlMetierDataWrapper data = new SqlMetierDataWrapper(this, goalKey);
                        datas.Add(data);
                        loadedDataIndexed.Add(goalKey, data);
                    }

                    #region Fetching joined data
                    //Récupération des éléments sur le séparateur de modèle
                    String additionnalRestriction;
                    // An empty page still runs the data queries, but with IN (NULL), so no row
                    // matches.
                    if (0 == loadedDataIndexed.Keys.Count)
                    {
                        additionnalRestriction = " IN (NULL)";
                    }
                    else
                    {
                        // Only the first key is inspected, and its type decides how the whole list
                        // is written into the IN clause.
                        Boolean isNumerical = false;
                        foreach (Object indexKey in loadedDataIndexed.Keys)
                        {
                            if (indexKey is Decimal || indexKey is Double || indexKey is Single)
                            {
                                isNumerical = true;
                            }
                            break;
                        }
                        if (isNumerical)
                        {
                            String[] dirtyKeys = new String[loadedDataIndexed.Count];
                            Int32 i = 0;
                            foreach (Object indexKey in loadedDataIndexed.Keys)
                            {
                                // Floating-point and decimal keys are written with the invariant
                                // culture, so the decimal separator is a point, as in 12.5,
                                // whatever the current culture.
                                dirtyKeys[i++] = Convert.ToString(indexKey, CultureInfo.InvariantCulture);
                            }
                            additionnalRestriction = " IN " + StringSQL.GenerationIN(dirtyKeys, false, true);
                        }
                        else
                        {
                            additionnalRestriction = " IN " + StringSQL.GenerationIN(loadedDataIndexed.Keys, true, true);
                        }
                    }

                    foreach (SQLSelectQuery sqlQuery in _CompleteQueries)
                    {
                        // One buffer per query, reused for every row; Merge takes the values it
                        // needs out of it before the next row is read.
                        Object[] datasReaded = new Object[sqlQuery.FieldCounts];
                        String[] fieldsSelected = sqlQuery.GetSelectFieldsCopy();
                        // The key restriction is put on column 0 unless that column is the
                        // constant 1 or true, which has no key to filter on. It is reassigned on
                        // every call, replacing the previous page's restriction.
                        if (fieldsSelected.Length > 0 && fieldsSelected[0] != "1" && fieldsSelected[0].ToLower() != "true")
                            sqlQuery.SecondWhereClause = sqlQuery.GetSelectFieldsCopy()[0] + additionnalRestriction;
                        SQLDirectReader dataReader = new SQLDirectReader(pooledConnection, OnExecuteQuery(sqlQuery.Query));
                        dataReader.DatasTraitment += delegate(SQLDirectReader reader, SQLReaderResult result)
                            {
                                // Computed once per result: the composantes that have a source in
                                // this query, which are the only ones Merge needs to look at.
                                List<SqlFieldDataComposante> fieldFromThisQuery = new List<SqlFieldDataComposante>();
                                foreach (FieldDataComposante def_ in DataComposantes.Values)
                                {
                                    SqlFieldDataComposante def = def_ as SqlFieldDataComposante;
                                    if (def != null && DataSourceId.Contains(sqlQuery.UID, def.Sources))
                                    {
                                        fieldFromThisQuery.Add(def);
                                    }
                                }
                                SqlFieldDataComposante[] candidates = fieldFromThisQuery.ToArray();
                                while (result.DataReader.Read())
                                {
                                    result.DataReader.GetValues(datasReaded);
                                    for (Int32 i=0;i < datasReaded.Length; i++)
                                    {
                                        // DBNull is turned into null, so the key lookup and the
                                        // detail values see plain nulls.
                                        if (datasReaded[i] is DBNull)
                                            datasReaded[i] = null;
                                    }
                                    // Rows whose key is null or outside the requested page are
                                    // ignored. Several rows with the same key are all merged into
                                    // the same wrapper through Operation.
                                    if (datasReaded[0] != null && loadedDataIndexed.ContainsKey(datasReaded[0]))
                                    {
                                        loadedDataIndexed[datasReaded[0]].Merge(sqlQuery.UID, candidates, datasReaded);
                                    }
                                }
                            };
                        dataReader.Execute(context.ProgressTraitment);
                    }
                    #endregion
                }
                finally
                {
                    // Returns the connection to the pool even when a query throws.
                    context.Pool.Delock(pooledConnection);
                }
                return datas;
            }
        }
        /// <summary>
        /// Builds a single total row, with id 0, from totalization variants of the built queries.
        /// Every row that each variant returns is merged into the same wrapper whatever its key, so
        /// for a Sum field the partial totals from several rows or sources are added together. It
        /// takes the fetch lock and one pooled connection like OnFetchDatas, but does not use the
        /// cached keys.
        /// </summary>
        protected override MetierData OnFetchTotal(ContexteMetier context)
        {
            SqlMetierDataWrapper totalRow = new SqlMetierDataWrapper(this, 0);

            lock (_FetchSyncObj)
            {
                IDbConnection pooledConnection = context.Pool.GetConnection(context.ProgressTraitment);
                try
                {
                    foreach (SQLSelectQuery sqlQuery in _CompleteQueries)
                    {
                        // The query actually run comes from MakeTotalizationQuery, but its rows
                        // are read with the column positions recorded for sqlQuery, matched
                        // through sqlQuery.UID.
                        SQLSelectQuery query = sqlQuery.MakeTotalizationQuery(true);
                        Object[] datasReaded = new Object[sqlQuery.FieldCounts];
                        SQLDirectReader totalReader = new SQLDirectReader(pooledConnection, OnExecuteQuery(query.Query));
                        totalReader.DatasTraitment += delegate(SQLDirectReader reader, SQLReaderResult result)
                            {
                                List<SqlFieldDataComposante> fieldFromThisQuery = new List<SqlFieldDataComposante>();
                                foreach (FieldDataComposante def_ in DataComposantes.Values)
                                {
                                    SqlFieldDataComposante def = def_ as SqlFieldDataComposante;
                                    if (def != null && DataSourceId.Contains(sqlQuery.UID, def.Sources))
                                    {
                                        fieldFromThisQuery.Add(def);
                                    }
                                }
                                SqlFieldDataComposante[] candidates = fieldFromThisQuery.ToArray();
                                while (result.DataReader.Read())
                                {
                                    result.DataReader.GetValues(datasReaded);
                                    for (Int32 i = 0; i < datasReaded.Length; i++)
                                    {
                                        if (datasReaded[i] is DBNull)
                                            datasReaded[i] = null;
                                    }
                                    // No key check here: every returned row feeds the one total
                                    // row.
                                    totalRow.Merge(sqlQuery.UID, candidates, datasReaded);
                                }
                            };
                        totalReader.Execute(context.ProgressTraitment);
                    }
                }
                finally
                {
                    context.Pool.Delock(pooledConnection);
                }
                return totalRow;
            }
        }
        #endregion
    }
}
