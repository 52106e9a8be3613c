/*
 * Exports database rows to a PrestaShop shop in resumable batches. EnqueueModifications counts the
 * rows changed after a saved (LM, No) cursor. It then repeatedly selects up to 100000 of them,
 * ordered by last-modification text and reference, and turns each row into XML through BuildData,
 * gzipping the XML into a memory buffer until it reaches the API's upload size limit. Each batch
 * with data goes through BufferReady, which uploads the photos BuildData queued with EnqueuePhotos
 * and then posts the compressed file; the advanced cursor is saved afterwards. Subclasses supply
 * the query pieces through the constructor and override BuildData.
 */
using NetworkLayer.Utilitaires;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using TemplateObjet;

namespace sydaZo.PrestaShop.LinkApi
{
    public class LinkApiSender
    {

        /// <summary>
        /// Row handler used by the default BuildData; it receives the column-name-to-index map and
        /// the row values, and returns true when it wrote something to the XML output.
        /// </summary>
        public delegate bool SyncCallback(ContexteMetier ctx, LinkApiSender sender, XmlWriter xmlOutput, Dictionary<string, int> indexes, object[] data);

        /// <summary>
        /// One selected column: Field is the SQL expression and Alias the name it is selected AS,
        /// which is also the key BuildData looks it up by in the index map.
        /// </summary>
        public class SqlField
        {
            public string Field;
            public string Alias;

            /// <summary>
            /// Derives the alias by turning dots into underscores, so "m.nom" is selected as m_nom.
            /// </summary>
            public SqlField(string sqlField) : this(sqlField, sqlField.Replace(".", "_"))
            {
            }
            public SqlField(string sqlField, string alias)
            {
                this.Field = sqlField;
                this.Alias = alias;
            }
        }

        protected readonly LinkApi _API;

        private string _GeneralName = "Exportation des données";
        /// <summary>
        /// Key passed to GetSyncInfo to load the saved cursor for this export.
        /// </summary>
        private string _RevisionTable = "";
        /// <summary>
        /// Table aliases or columns whose last-modification values form the change timestamp; null
        /// or empty turns synchronization off, so no cursor is loaded or saved.
        /// </summary>
        private string[] _LastModifFields = null;
        private SqlField[] _SqlFields;
        /// <summary>
        /// SQL expression selected as column 0; it breaks ties in the ordering, and its text
        /// becomes the cursor's No.
        /// </summary>
        private string _ReferenceFieldName = "";
        /// <summary>
        /// FROM/JOIN/WHERE text; it must end in a WHERE condition because the cursor filter is
        /// appended with AND.
        /// </summary>
        private string _QueryJoin = "";
        /// <summary>
        /// True builds XML while the reader is still streaming rows; false first copies the whole
        /// batch into a queue and builds XML after the reader callback has returned.
        /// </summary>
        private bool _DirectMode = true;
        private SyncCallback _BuildDataCallback = null;

        /// <summary>
        /// Photo numbers queued during the current batch; created at the start of
        /// EnqueueModifications and set to null at its end.
        /// </summary>
        private HashSet<long> _Photos;

        internal LinkApiSender(LinkApi api, string generalName, string revisionTable, string referenceFieldName, SqlField[] sqlFields, string queryJoin, string[] lastModifFields = null, SyncCallback buildDataCallback = null, bool directMode = true)
        {
            _API = api;
            _GeneralName = generalName;
            _RevisionTable = revisionTable;
            _LastModifFields = lastModifFields;
            _SqlFields = sqlFields;
            _ReferenceFieldName = referenceFieldName;
            _QueryJoin = queryJoin;
            _DirectMode = directMode;
            _BuildDataCallback = buildDataCallback;
        }

        /// <summary>
        /// A bare alias such as "m" becomes m.t_lastmodif, and a field ending in .no_sequencephoto
        /// becomes the newest t_lastmodif among that sequence's rows. Any other dotted name is used
        /// unchanged.
        /// </summary>
        static string AutoCompleteTLastModifField(string alias)
        {
            if (alias.Contains("."))
            {
                if (alias.EndsWith(".no_sequencephoto"))
                {
                    return "(SELECT MAX(t_lastmodif) FROM listesequencephoto WHERE no_sequencephoto = " + alias + ")";
                }
                else
                {
                    return alias;
                }
            }
            else
            {
                return alias + ".t_lastmodif";
            }
        }

        /// <summary>
        /// Builds the change timestamp as VARCHAR, so the cursor compares it as text. No fields
        /// gives the literal '', one field gives its cast, and several give GREATEST over all the
        /// casts, e.g. "m","sim" gives GREATEST(m.t_lastmodif::VARCHAR, sim.t_lastmodif::VARCHAR);
        /// PostgreSQL's GREATEST skips NULLs, so a missing joined row does not blank the value.
        /// </summary>
        static string BuildLastModifSQLQuery(string[] lastmodifSQLFields)
        {
            StringBuilder sbLM = new StringBuilder();
            if (lastmodifSQLFields == null || lastmodifSQLFields.Length == 0)
            {
                return "''";
            }
            else if (lastmodifSQLFields.Length == 1)
            {
                sbLM.Append(AutoCompleteTLastModifField(lastmodifSQLFields[0]));
                sbLM.Append("::VARCHAR");
            }
            else
            {
                sbLM.Append("GREATEST(");
                sbLM.Append(AutoCompleteTLastModifField(lastmodifSQLFields[0]));
                sbLM.Append("::VARCHAR");
                for (int i = 1; i < lastmodifSQLFields.Length; i++)
                {
                    sbLM.Append(", ");
                    sbLM.Append(AutoCompleteTLastModifField(lastmodifSQLFields[i]));
                    sbLM.Append("::VARCHAR");
                }
                sbLM.Append(")");
            }
            return sbLM.ToString();
        }

        /// <summary>
        /// Doubles single quotes so a cursor value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; null stays null, which string.Format renders as empty text.
        /// </summary>
        static string EscapeSQLString(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Writes one row as XML; the default hands it to the construction callback and writes
        /// nothing without one. In direct mode the same data array is reused for every row, so an
        /// implementation must copy any value it keeps.
        /// </summary>
        protected virtual bool BuildData(ContexteMetier ctx, XmlWriter xmlOutput, Dictionary<string, int> indexes, object[] data)
        {
            if (_BuildDataCallback != null)
            {
                return _BuildDataCallback(ctx, this, xmlOutput, indexes, data);
            }
            return false; // return true if sth has been written :)
        }

        /// <summary>
        /// Called once for each batch that wrote data; the photos queued by that batch are uploaded
        /// before its gzipped XML file is posted.
        /// </summary>
        protected virtual void BufferReady(ContexteMetier ctx, System.IO.Stream workStream)
        {
            SendPhotos(ctx);
            using (ctx.Logs.Do("envoi du fichier de modifications à Prestashop"))
            {
                _API.LinkApiSend(ctx, "api_process&execute=no&zip=1", workStream, 5);
            }
        }

        /// <summary>
        /// Hook called at the start and at the end of EnqueueModifications so subclasses can reset
        /// per-run state; it does nothing here.
        /// </summary>
        protected virtual void OnClean()
        {
        }

        /// <summary>
        /// Adds the numbers from a comma-separated list to the batch set: "12, 7,x" adds 12 and 7
        /// and skips x, and repeated numbers collapse. It works only while EnqueueModifications
        /// runs, since _Photos is null otherwise.
        /// </summary>
        protected void EnqueuePhotos(string list_no_photo)
        {
            if (list_no_photo == null)
            {
                return;
            }
            string[] photos = list_no_photo.Split(new char[] { ',' });
            foreach (string photo in photos)
            {
                long no_photo = 0;
                if (long.TryParse(photo.Trim(), out no_photo))
                {
                    _Photos.Add(no_photo);
                }
            }
        }

        /// <summary>
        /// Returns strings as they are and converts anything else; null and DBNull both give an
        /// empty string.
        /// </summary>
        protected string GetString(object data)
        {
            return data as string ?? Convert.ToString(data) ?? "";
        }

        /// <summary>
        /// Runs batch after batch until a query returns no row; the finally block drops the photo
        /// set and calls OnClean even when a batch throws or is cancelled.
        /// </summary>
        public void EnqueueModifications(ContexteMetier ctx)
        {
            using (ctx.Logs.Do("{0}", _GeneralName))
            {
                try
                {
                    _Photos = new HashSet<long>();
                    OnClean();
                    // Without last-modification fields, the cursor is neither loaded from nor
                    // saved to the revision table.
                    bool synchronize = _LastModifFields != null && _LastModifFields.Length != 0;
                    LinkApi.SyncInfo info = synchronize ? _API.GetSyncInfo(_RevisionTable) : LinkApi.SyncInfo.Empty(_RevisionTable);
                    int todo = 0;
                    string sqlLM = BuildLastModifSQLQuery(_LastModifFields);
                    // Inserts the timestamp expression and the reference field now, but keeps {0}
                    // and {1} as placeholders for the cursor's LM and No. A row passes when its
                    // timestamp text is after LM, or equal to LM with a reference after No, so
                    // rows sharing one timestamp can still be split across batches and resumed
                    // exactly.
                    string base_query = _QueryJoin + string.Format(" AND ({2} > '{0}' OR ({2} = '{0}' AND {3} > '{1}'))", "{0}", "{1}", sqlLM, _ReferenceFieldName);
                    ctx.Logs.DoStep("estimation");
                    // Counts the pending rows once; the count only decides whether to start and
                    // feeds the progress percentages.
                    ctx.SQLReader("SELECT COUNT(*) " + string.Format(base_query, EscapeSQLString(info.LM), EscapeSQLString(info.No)), delegate (SQLReaderResult result)
                    {
                        todo = result.DataReader.GetInt32(0);
                    });
                    if (todo > 0)
                    {
                        // Starts at 1 so the loop runs at least once; each pass resets it and
                        // counts the rows it handled.
                        int done = 1;
                        int total_done = 0;
                        StringBuilder sb = new StringBuilder();
                        sb.Append("SELECT ");
                        sb.Append(_ReferenceFieldName);
                        sb.Append(", ");
                        sb.Append(sqlLM);
                        foreach (var sqlField in _SqlFields)
                        {
                            string sqlLine = sqlField.Field;
                            if (sqlField.Field.EndsWith(".no_sequencephoto"))
                            {
                                // A photo-sequence field is replaced by the comma-separated photo
                                // numbers of that sequence in index order, a form EnqueuePhotos
                                // parses.
                                sqlLine = $"(SELECT STRING_AGG(lspi.no_photo::VARCHAR, ',') FROM (SELECT lsp.no_photo FROM listesequencephoto AS lsp WHERE lsp.no_sequencephoto = {sqlField.Field} ORDER BY lsp.index) AS lspi)";
                            }
                            sb.Append(", ");
                            sb.Append(sqlLine);
                            sb.Append(" AS ");
                            sb.Append(sqlField.Alias);
                        }
                        sb.Append(" ");
                        sb.Append(base_query);
                        // The order must match the cursor filter, timestamp first and then
                        // reference, so that the last row handled is the correct place to resume.
                        sb.Append(" ORDER BY ");
                        sb.Append(sqlLM);
                        sb.Append(" ASC, ");
                        sb.Append(_ReferenceFieldName);
                        sb.Append(" ASC");
                        // Rows beyond the cap, or left over when the buffer fills, are fetched
                        // again by the next pass, because the cursor only moves past rows that
                        // were handled.
                        sb.Append(" LIMIT 100000");
                        string query = sb.ToString();
                        ctx.Logs.DoStep("{0}/{1}: {2:P2}", 0, todo, 0);

                        DateTime lastTime = DateTime.UtcNow;
                        while (done > 0)
                        {
                            // Read on each pass, so a changed limit applies to the next batch. It
                            // is compared with the compressed bytes already flushed into
                            // workBuffer, so a batch can exceed it by whatever the XML writer and
                            // gzip stream still hold.
                            int maxUploadSize = _API.LinkApiMaxUploadSize;
                            done = 0;
                            bool hasData = false;
                            using (MemoryStream workBuffer = new MemoryStream(1000000))
                            {
                                // NonClosingStream keeps workBuffer open when the gzip stream is
                                // disposed; that disposal, before BufferReady, writes the final
                                // compressed data and trailer.
                                using (GZipStream gz = new GZipStream(new NonClosingStream(workBuffer), CompressionMode.Compress))
                                {
                                    using (XmlWriter xmlOutput = XmlWriter.Create(gz, new XmlWriterSettings() { Indent = true, CloseOutput = false }))
                                    {
                                        xmlOutput.WriteStartDocument();
                                        xmlOutput.WriteStartElement("import");
                                        // Maps each column name to its position for BuildData;
                                        // Dictionary.Add throws if two columns share a name, so
                                        // the aliases must be unique.
                                        Dictionary<string, int> indexes = new Dictionary<string, int>();
                                        if (_DirectMode)
                                        {
                                            ctx.SQLReader(string.Format(query, EscapeSQLString(info.LM), EscapeSQLString(info.No)), delegate (SQLDirectReader reader, SQLReaderResult result)
                                            {
                                                object[] data = new object[result.DataReader.FieldCount];
                                                for (int i = 0; i < result.DataReader.FieldCount; i++)
                                                {
                                                    indexes.Add(result.DataReader.GetName(i), i);
                                                }
                                                // Stops when rows run out or the buffer has reached
                                                // the limit; the cursor is updated after each row,
                                                // so the next pass resumes right after it.
                                                while (result.DataReader.Read() && workBuffer.Length < maxUploadSize)
                                                {
                                                    ctx.ProgressTraitment.CancelCheck();
                                                    done++;
                                                    result.DataReader.GetValues(data);
                                                    hasData |= BuildData(ctx, xmlOutput, indexes, data);
                                                    // Columns 0 and 1 are the reference and the
                                                    // timestamp selected first; read back as text, they
                                                    // become the new cursor.
                                                    info.No = result.DataReader.GetString(0);
                                                    info.LM = result.DataReader.GetString(1);
                                                    total_done++;
                                                    // Progress is logged at most about once per second.
                                                    if ((DateTime.UtcNow - lastTime).TotalSeconds > 1)
                                                    {
                                                        lastTime = DateTime.UtcNow;
                                                        ctx.Logs.DoStep("{0}/{1}: {2:P2}", total_done, todo, (float)total_done / todo);
                                                    }
                                                }
                                            });
                                        }
                                        else
                                        {
                                            // Every row of the query is copied first, each into
                                            // its own array, so BuildData runs only after the
                                            // reader callback has returned.
                                            Queue<object[]> workQueue = new Queue<object[]>();
                                            ctx.SQLReader(string.Format(query, EscapeSQLString(info.LM), EscapeSQLString(info.No)), delegate (SQLDirectReader reader, SQLReaderResult result)
                                            {
                                                for (int i = 0; i < result.DataReader.FieldCount; i++)
                                                {
                                                    indexes.Add(result.DataReader.GetName(i), i);
                                                }
                                                while (result.DataReader.Read())
                                                {
                                                    object[] data = new object[result.DataReader.FieldCount];
                                                    result.DataReader.GetValues(data);
                                                    workQueue.Enqueue(data);
                                                }
                                            });
                                            while (workQueue.Count > 0 && workBuffer.Length < maxUploadSize)
                                            {
                                                ctx.ProgressTraitment.CancelCheck();
                                                done++;
                                                // The row leaves the queue only after BuildData and
                                                // the cursor update have run; rows still queued when
                                                // the buffer fills are dropped here and fetched
                                                // again by the next query.
                                                object[] data = workQueue.Peek();
                                                hasData |= BuildData(ctx, xmlOutput, indexes, data);
                                                info.No = Convert.ToString(data[0]);
                                                info.LM = Convert.ToString(data[1]);
                                                workQueue.Dequeue();
                                                total_done++;
                                                if ((DateTime.UtcNow - lastTime).TotalSeconds > 1)
                                                {
                                                    lastTime = DateTime.UtcNow;
                                                    ctx.Logs.DoStep("{0}/{1}: {2:P2}", total_done, todo, (float)total_done / todo);
                                                }
                                            }
                                        }
                                        xmlOutput.WriteEndElement();
                                        // An empty pass ends the export here, before anything is
                                        // sent or saved; leaving the using blocks disposes the
                                        // writer, the gzip stream and the buffer.
                                        if (done <= 0)
                                        {
                                            return;
                                        }
                                    }
                                }
                                // A batch whose BuildData calls all returned false is not sent,
                                // but its cursor is still saved below.
                                if (hasData)
                                {
                                    BufferReady(ctx, workBuffer);
                                }
                                if (synchronize)
                                {
                                    // Saved only after BufferReady returns, so if sending throws,
                                    // the advanced cursor is not saved.
                                    _API.SaveSyncInfos();
                                }
                                ctx.Logs.DoStep("{0}/{1}: {2:P2}", total_done, todo, (float)total_done / todo);
                            }
                        }
                    }
                }
                finally
                {
                    _Photos = null;
                    OnClean();
                }
            }
        }

        /// <summary>
        /// Uploads the queued photos in chunks of 500, skipping any the shop already holds with the
        /// same etag, which is built as the photo's md5, a dash and its size. Photos with empty
        /// data get no etag and are neither checked nor sent.
        /// </summary>
        void SendPhotos(ContexteMetier ctx)
        {
            if (_Photos == null || _Photos.Count == 0)
            {
                return;
            }
            Queue<long> photosToDo = new Queue<long>(_Photos);
            int total_todo = photosToDo.Count;
            int photos_done = 0;
            int nb_by_sup = 500;
            using (ctx.Logs.Do("Envoi des photos sur Prestashop"))
            {
                while (photosToDo.Count > 0)
                {
                    List<long> part = new List<long>();
                    while (part.Count < nb_by_sup && photosToDo.Count > 0)
                    {
                        part.Add(photosToDo.Dequeue());
                    }
                    // Only photos with data get an entry; each value is the etag that is compared
                    // with what the API reports.
                    Dictionary<long, string> mapEtagPhotos = ctx.SqlQueryMap<long, string>("SELECT p.no_photo, CONCAT(md5, '-', size::varchar) FROM photo AS p WHERE p.data != '' AND p.no_photo IN (" + StringSQL.GenerationIN(part) + ")", 0, 1);

                    //check etags with already uploaded photos
                    StringBuilder sb = new StringBuilder();
                    // Lists the chunk's ids, each followed by a comma, as the filter of the photo
                    // query.
                    sb.Append("api_photos&filterId=");
                    foreach (long id in mapEtagPhotos.Keys)
                    {
                        sb.Append(id);
                        sb.Append(",");
                    }
                    var response = SerializableJSON<LinkApiPhotosResponse[]>.LoadFromJSON(_API.LinkApiSend(ctx, sb.ToString(), null, 5));
                    foreach (var photoData in response)
                    {
                        // A photo is skipped only when the API returns it with exactly the same
                        // etag; a changed md5 or size makes it upload again.
                        if (mapEtagPhotos.ContainsKey(photoData.id_polaris) && mapEtagPhotos[photoData.id_polaris] == photoData.etag)
                        {
                            mapEtagPhotos.Remove(photoData.id_polaris);
                            photos_done++;
                        }
                    }
                    ctx.Logs.DoStep("{0}/{1} ({2:P0})", photos_done, total_todo, (float)photos_done / total_todo);

                    foreach (var pair in mapEtagPhotos)
                    {
                        photos_done++;
                        using (MemoryStream imgStream = new MemoryStream())
                        {
                            ctx.SQLReader(string.Format("SELECT data FROM photo WHERE no_photo = {0}", pair.Key), delegate (SQLReaderResult result)
                            {
                                // Photo data is stored as base64 text and is decoded to bytes
                                // before upload.
                                byte[] data = Convert.FromBase64String(result.DataReader.GetString(0));
                                imgStream.Write(data, 0, data.Length);
                            });
                            // Nothing is sent when the query returned no row.
                            if (imgStream.Length > 0)
                            {
                                using (ctx.Logs.DoAndLog("envoi de la photo n°{0} ({1} octets)", pair.Key, imgStream.Length))
                                {
                                    _API.LinkApiSend(ctx, string.Format("api_photos&id={0}&etag={1}", pair.Key, pair.Value), imgStream, 5);
                                }
                            }
                        }
                        ctx.Logs.DoStep("{0}/{1} ({2:P0})", photos_done, total_todo, (float)photos_done / total_todo);
                    }
                }
            }
            // Cleared so that the next batch sends only the photos it queues itself.
            _Photos.Clear();
        }
    }
}
