/*
 * Talks to the shop's link module over HTTP and keeps per-element synchronisation checkpoints,
 * stored as JSON in the site's si_site row. The constructor runs Init, which follows redirects
 * itself to find the module URL, reads the module's version and upload limit, then trims the URL
 * to the controller prefix that LinkApiSend and LinkApiProcess append API names to. GetSyncInfo
 * loads the checkpoints into _SyncInfos on first use. The SetResync methods drop entries, so the
 * next GetSyncInfo hands back a fresh default, and SaveSyncInfos writes the whole dictionary back
 * through the replicator. The remaining helpers build the published-articles SQL subquery and
 * normalise text, mail and name values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using LoadResources;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.API;
using sydaZo.Parametrages;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace sydaZo.PrestaShop.LinkApi
{
    public class LinkApi
    {
        /// <summary>
        /// Checkpoints keyed by element name. It stays null until Load runs, and GetSyncInfo,
        /// SetResyncElements and SaveSyncInfos test for null to know whether the checkpoints were
        /// ever read.
        /// </summary>
        private Dictionary<string, SyncInfo> _SyncInfos = null;
        /// <summary>
        /// Set by Init. While Init is probing, it ends with the api_version controller. Afterwards
        /// it ends with "controller=", so an API name such as "api_process" can be appended
        /// directly.
        /// </summary>
        private string _ModuleURL = "";
        /// <summary>
        /// Upload cap in bytes. Init can only lower it, to the module's max_upload: a reported
        /// 2000000 gives 2000000, while 8000000 leaves 4000000.
        /// </summary>
        private int _LinkApiMaxUploadSize = 4000000;
        internal readonly PrestaShopWebSiteConfiguration Configuration;
        private ContexteMetier _Ctx;
        /// <summary>
        /// Stays null unless the module answered 200 with an enabled version carrying api_version.
        /// While it is null, ApiAvailable is false.
        /// </summary>
        private LinkApiVersion _PolarisLinkVersion;
        /// <summary>
        /// One checkpoint. Elt is the dictionary key. LM and No are kept as strings and written
        /// back verbatim by SaveSyncInfos.
        /// </summary>
        public class SyncInfo
        {
            public string Elt;
            public string LM;
            public string No;
            public SyncInfo()
            {
            }
            /// <summary>
            /// Gives blank LM and No, unlike the "2000-01-01 00:00:00" / "0" default that
            /// GetSyncInfo creates for unknown elements.
            /// </summary>
            public static SyncInfo Empty(string elt)
            {
                return new SyncInfo()
                {
                    Elt = elt,
                    LM = "",
                    No = ""
                };
            }
        }

        /// <summary>
        /// Shared client used by LinkApiSend and LinkApiProcess, created lazily by GetWebClient
        /// with auto-redirect on. Init and the progress thread each use their own client instead.
        /// </summary>
        HttpClient _WebClient = null;

        /// <summary>
        /// Reads the checkpoint JSON of the configured site into a fresh dictionary. If the array
        /// lists the same Elt twice, the later entry replaces the earlier one instead of making Add
        /// throw.
        /// </summary>
        private void Load()
        {
            _SyncInfos = new Dictionary<string, SyncInfo>();
            var json = "";
            _Ctx.SQLReader(string.Format("SELECT checkpoint FROM si_site WHERE no_si_site = {0}", Configuration.NoSite), r =>
            {
                json = r.DataReader.GetString(0);
            });

            var l = SerializableJSON<SyncInfo[]>.LoadFromJSON(json);
            if (l != null)
            {
                foreach (var sync in l)
                    if (!_SyncInfos.ContainsKey(sync.Elt))
                        _SyncInfos.Add(sync.Elt, sync);
                    else
                        _SyncInfos[sync.Elt] = sync;
            }
        }

        /// <summary>
        /// The returned object is the one stored in the dictionary, so changes made to it are what
        /// SaveSyncInfos later writes.
        /// </summary>
        public SyncInfo GetSyncInfo(string element)
        {
            if (_SyncInfos == null)
                this.Load();

            if (_SyncInfos.ContainsKey(element))
                return _SyncInfos[element];
            // An unknown element gets a default checkpoint that is added to the dictionary. The
            // same object is returned on later calls and is saved with the others.
            var inf = new SyncInfo();
            inf.Elt = element;
            inf.LM = "2000-01-01 00:00:00";
            inf.No = "0";
            this._SyncInfos.Add(inf.Elt, inf);
            return inf;
        }

        /// <summary>
        /// Serialises the checkpoints by hand in dictionary order, escaping each field with
        /// StringJSON. When nothing was ever loaded, nothing is sent.
        /// </summary>
        internal void SaveSyncInfos()
        {
            if (_SyncInfos == null)
                return;
            var inf = new StringBuilder();
            if (this._SyncInfos.Count > 0)
            {
                inf.Append("[");
                foreach (var sync in this._SyncInfos)
                {
                    inf.Append("{\"Elt\":\"");
                    inf.Append(SerializableJSON.StringJSON(sync.Value.Elt));
                    inf.Append("\",\"LM\":\"");
                    inf.Append(SerializableJSON.StringJSON(sync.Value.LM));
                    inf.Append("\",\"No\":\"");
                    inf.Append(SerializableJSON.StringJSON(sync.Value.No));
                    inf.Append("\"},");
                }
                // Removes the comma left after the last object. For example, "[{..},{..}," becomes
                // "[{..},{..}" before the closing bracket is added.
                inf.Remove(inf.Length - 1, 1);
                inf.Append("]");
            }
            else
                inf.Append("[]");
            // The update goes through the replicator as an update of the checkpoint column of this
            // site's si_site row, rather than through a direct SQL write.
            this._Ctx.SendToReplicateur(new InstructionUpdate("si_site", new Field[] { new Field("checkpoint", inf.ToString()) }, Configuration.NoSite.ToString()), RepPriorities._2_UserRealTime, JobTypes._1_PriseDeCommande);
        }

        /// <summary>
        /// Loads first, so that saving keeps the other elements. A removed element later restarts
        /// from the 2000-01-01 default checkpoint in GetSyncInfo. Names that are not present are
        /// ignored.
        /// </summary>
        private void SetResyncElements(params string[] elements)
        {
            if (_SyncInfos == null)
                this.Load();
            foreach (var e in elements)
                if (_SyncInfos.ContainsKey(e))
                    this._SyncInfos.Remove(e);
            this.SaveSyncInfos();
        }

        public void SetResyncCatalog()
        {
            SetResyncElements("products", "stores", "manufacturers", "sizes", "levels1", "levels2", "levels3", "levels4");
        }

        public void SetResyncStocksAndPrices()
        {
            SetResyncElements("promos", "stocks", "warehouses");
        }

        public void SetResyncCustomers()
        {
            SetResyncElements("customers", "vouchers");
        }

        /// <summary>
        /// True only when Init stored a version that reports both api_enabled and api_installed.
        /// </summary>
        public bool ApiAvailable
        {
            get
            {
                if (_PolarisLinkVersion == null)
                    return false;
                return _PolarisLinkVersion.api_enabled && _PolarisLinkVersion.api_installed;
            }
        }

        public int LinkApiMaxUploadSize
        {
            get
            {
                return _LinkApiMaxUploadSize;
            }
        }

        public LinkApi(ContexteMetier ctx, PrestaShopWebSiteConfiguration configuration)
        {
            _Ctx = ctx;
            Configuration = configuration;
            Init();
        }

        /// <summary>
        /// Probes the api_version controller with auto-redirect turned off, so the Location of each
        /// 301, 302 or 307 reply can become _ModuleURL for the next request. The first non-redirect
        /// reply ends the loop. A 200 with a usable version stores it; a 404 leaves the version
        /// null; any other code throws. The constructor depends on this, so a failure here aborts
        /// construction.
        /// </summary>
        private void Init()
        {
            try
            {
                using (_Ctx.Logs.Do("Interrogation version PrestaShop LinkAPI"))
                {
                    var cancelToken = _Ctx.ProgressTraitment.CreateCancelToken();
                    var APIName = "index.php?fc=module&module=prestashoppolarislink&controller=";
                    string tryApiVersion = APIName + "api_version";
                    // Normalises the configured base URL. "base/api/" loses its trailing slash,
                    // then "api", giving "base/". A plain "base" gets a slash added, so the
                    // controller path always follows exactly one slash.
                    var baseburl = Configuration._SpecificConfig.URL;
                    if (baseburl.EndsWith("/"))
                        baseburl = baseburl.Substring(0, baseburl.Length - 1);
                    if (baseburl.EndsWith("/api"))
                        baseburl = baseburl.Substring(0, baseburl.Length - 3);
                    if (!baseburl.EndsWith("/"))
                        baseburl += "/";
                    _ModuleURL = baseburl + tryApiVersion;

                    // Bounds the number of requests so that a redirect loop cannot spin forever.
                    int tries = 10;

                    bool answered = false;

                    while (!answered)
                    {
                        // Post-decrement: starting at 10, ten requests are made, and the eleventh
                        // pass throws.
                        if (tries-- <= 0)
                            throw new Exception("Trop de redirections dans l'appel PrestaShop par le serveur");
                        var webClientT = CreateWebClient(false);
                        var webResponseT = webClientT.GetAsync(_ModuleURL, HttpCompletionOption.ResponseHeadersRead, cancelToken);
                        webResponseT.Wait();
                        using (webClientT)
                        using (var webResponse = webResponseT.Result)
                        {
                            if (webResponse != null)
                            {
                                if (webResponse.StatusCode == HttpStatusCode.Redirect
                                    || webResponse.StatusCode == HttpStatusCode.Found
                                    || webResponse.StatusCode == HttpStatusCode.TemporaryRedirect
                                    || webResponse.StatusCode == HttpStatusCode.Moved
                                    )
                                {
                                    // If the header carries several values, the last one is kept.
                                    foreach (var l in webResponse.Headers.GetValues("Location"))
                                        _ModuleURL = l;
                                }
                                else
                                {
                                    answered = true;

                                    if (webResponse.StatusCode == HttpStatusCode.OK)
                                    {
                                        var contentReader = webResponse.Content.ReadAsStringAsync();
                                        // Reading the body waits on the same cancellation token as
                                        // the request.
                                        contentReader.Wait(cancelToken);
                                        LinkApiVersion version = null;
                                        try
                                        {
                                            version = SerializableJSON<LinkApiVersion>.LoadFromJSON(contentReader.Result);
                                        }
                                        catch (Exception ex)
                                        {
                                            _Ctx.Logs.Warning(ex, "impossible d'obtenir des informations cohérentes de la passerelle, passage en mode legacy...");
                                            version = null;
                                        }
                                        // A body that deserialises but is disabled or lacks
                                        // api_version is treated like a failed parse: the version
                                        // stays null.
                                        if (version != null && version.api_enabled && version.api_version != null)
                                        {
                                            _PolarisLinkVersion = version;
                                            if (_LinkApiMaxUploadSize > _PolarisLinkVersion.max_upload)
                                                _LinkApiMaxUploadSize = _PolarisLinkVersion.max_upload;
                                        }
                                    }
                                    else
                                    {
                                        // A 404 is accepted silently and leaves the version null,
                                        // so ApiAvailable stays false. Any other status outside
                                        // 200 and the redirect codes is an error.
                                        if (webResponse.StatusCode != HttpStatusCode.NotFound)
                                            throw new LException("le serveur a renvoyé un code d'erreur {0} inattendu", webResponse.StatusCode);
                                    }
                                }
                            }
                        }
                    }
                    // Removes the api_version controller name from the final, possibly redirected,
                    // URL, so "...controller=api_version" becomes "...controller=" for later
                    // calls.
                    _ModuleURL = _ModuleURL.Replace(tryApiVersion, APIName);
                    if (_PolarisLinkVersion != null)
                    {
                        _Ctx.Logs.Info("PolarisLinkAPI version {0}{1}", _PolarisLinkVersion.version.ToString(), new Uri(_ModuleURL).Scheme.ToLower() == "https" ? " (SSL)" : "");
                    }
                }
            }
            catch
            {
                _Ctx.ProgressTraitment.CancelCheck();
                throw;
            }
        }

        /// <summary>
        /// Authenticates as user "linkapi" with the site's API key. Init passes false so that
        /// redirects reach its own loop instead of being followed automatically.
        /// </summary>
        private HttpClient CreateWebClient(bool autoRedirect = true)
        {
            return new HttpClient(new HttpClientHandler() { Credentials = new NetworkCredential("linkapi", Configuration._SpecificConfig.APIKey), AllowAutoRedirect = autoRedirect });
        }

        /// <summary>
        /// Creates the client on first call and returns the same instance afterwards.
        /// </summary>
        public HttpClient GetWebClient()
        {
            return _WebClient ?? (_WebClient = CreateWebClient());
        }

        /// <summary>
        /// Only in debug mode, and only for HttpWebResponse: logs the status code and the page
        /// body, reading at most about 1,000,000 characters and logging at most 10000.
        /// </summary>
        private void DebugResponse(logger.ULog log, WebResponse response)
        {
            if (log.DebugMode)
            {
                var hwResponse = response as HttpWebResponse;
                if (hwResponse != null)
                {
                    var output = new StringBuilder();
                    string s;
                    using (var sr = new StreamReader(hwResponse.GetResponseStream()))
                        while (!sr.EndOfStream && output.Length < 1000000)
                        {
                            s = sr.ReadLine();
                            // A line containing "<body" clears what was gathered so far and keeps
                            // only the text after the tag's closing ">". A line with "</body>"
                            // adds the text before it and stops reading.
                            if (s.Contains("<body"))
                            {
                                output.Clear();
                                var init = s.IndexOf("<body");
                                init = s.IndexOf(">", init);
                                if (init > 0)
                                    output.Append(s.Substring(init + 1));
                            }
                            else
                                if (s.Contains("</body>"))
                                {
                                    output.Append(s.Substring(0, s.IndexOf("</body>")));
                                    break;
                                }
                                else
                                    output.AppendLine(s);
                        }
                    s = output.ToString();
                    // Without the Singleline option, the pattern matches within one line only, and
                    // greedily: it masks from the first "<script" to the last "</script>" on that
                    // line.
                    Regex regex = new Regex("<script(.*)</script>");
                    s = regex.Replace(s, "**beeep**");

                    log.Debug("Code réponse HTTP : {0}", (int)hwResponse.StatusCode);
                    log.Debug("Corps réponse HTTP : {0}", TemplateObjet.API.FormatString.Trunc(s, 10000, '…'));
                }
            }
        }


        /// <summary>
        /// A partir de données de sélection
        /// identifie si les niveaux sont utilisés 
        /// et avec quel mode de détail ils sont utilisés 
        /// </summary>
        public bool[] LevelsUses(List<long[]> data)
        {
            // Each row must hold at least one value per configured level, because row[n] is read
            // for every level n. Empty data leaves every level false.
            var conf = Configuration._SpecificConfig;
            var res = new bool[conf.ParametrageNiveaux.Length];
            if (data.Count > 0)
            {
                for (int n = 0; n < res.Length; n++)
                {
                    // Toujours is handled in the last branch. Every other mode goes through one of
                    // the two comparisons below.
                    if (conf.ParametrageNiveaux[n] != PrestaShopNiveauDetail.Toujours)
                    {
                        res[n] = (conf.ParametrageNiveaux[n] == PrestaShopNiveauDetail.Automatique);
                        // Inutilise: the level counts as used as soon as any row differs from the
                        // first row at that level. For example, values 3,3,4 give true, and 3,3,3
                        // give false.
                        if (conf.ParametrageNiveaux[n] == PrestaShopNiveauDetail.Inutilise)
                        {
                            var isDetail = false;
                            var firstvalue = data[0][n];
                            foreach (var v in data)
                            {
                                if (v[n] != firstvalue)
                                {
                                    isDetail = true;
                                    break;
                                }
                                firstvalue = v[n];
                            }
                            res[n] = isDetail;
                        }
                        else
                        {
                            // Other modes, including Automatique: the level is needed when two
                            // rows share identical values on all other levels. For example, with
                            // rows {1,5} and {2,5}, level 0 gives key "5;" twice, so it is true.
                            // Level 1 gives keys "1;" and "2;", so it is false.
                            var isDetail = false;
                            var deja = new Dictionary<string, int>();
                            foreach (var v in data)
                            {
                                var values = new StringBuilder();
                                for (int i = 0; i < res.Length; i++)
                                    if (i != n)
                                    {
                                        values.Append(v[i].ToString());
                                        values.Append(";");
                                    }

                                var keys = values.ToString();
                                if (deja.ContainsKey(keys))
                                {
                                    isDetail = true;
                                    break;
                                }
                                deja.Add(keys, 1);
                            }
                            res[n] = isDetail;
                        }
                    }
                    else
                    {
                        // Toujours: true as soon as any row holds a value other than 16384 at this
                        // level.
                        res[n] = false;
                        foreach (var v in data)
                        {
                            if (v[n] != 16384L)
                            {
                                res[n] = true;
                                break;
                            }
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Returns the first argument that is neither null nor empty. For example, (null, "", "a")
        /// gives "a". With no match, or a null array, it returns "".
        /// </summary>
        internal static string FirstNotNull(params string[] str)
        {
            if (str == null) return "";
            foreach (var s in str)
                if (s != null && s != "")
                    return s;
            return "";
        }

        string LinkApiToHtml(string txt)
        {
            return txt;
        }

        /// <summary>
        /// Only a body that begins exactly with {"error": is parsed as an error. Anything else,
        /// including leading whitespace before that text, counts as a normal reply.
        /// </summary>
        LinkApiError LinkApiIsError(string results)
        {
            if (results.StartsWith("{\"error\":"))
            {
                return SerializableJSON<LinkApiError>.LoadFromJSON(results);
            }
            return null;
        }

        void LinkApiExceptionOnError(string results)
        {
            var error = LinkApiIsError(results);
            if (error != null)
                throw new LinkApiException(error);
        }

        /// <summary>
        /// vrai si l'erreur est une erreur de communication (IOException), seule ou enveloppée
        /// par la tâche et le client HTTP
        /// </summary>
        static bool IsIOException(Exception ex)
        {
            for (; ex != null; ex = ex.InnerException)
            {
                if (ex is IOException)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// envoi une requête standard au webservice lien 
        /// renvoi la string reçue 
        /// si un fichier est spécifié il est envoyé en PUT sinon c'est une requête GET
        /// </summary>
        /// <param name="APIName">nom de l'api</param>
        /// <param name="processStream">stream de données à envoyer (dans le corps PUT)</param>
        /// <returns>string reçue du serveur</returns>
        public string LinkApiSend(ContexteMetier ctx, string APIName, Stream processStream = null, int tries = 5)
        {
            string results;
            HttpClient webClient = GetWebClient();

            // Only IOException, even wrapped by the task and the HTTP client, is retried, with a
            // 30 s pause between tries; other errors and the last IOException are thrown at once.
            while (tries > 0)
            {
                ctx.ProgressTraitment.CancelCheck();
                try
                {
                    tries--;

                    ctx.ProgressTraitment.CreateCancelToken();

                    Task<HttpResponseMessage> SendTask;

                    // A stream means PUT with the stream as body; otherwise the call is a GET with
                    // the content fully read.
                    if (processStream != null)
                    {
                        // Rewinds before each try so that a retry sends the whole stream again.
                        // This needs a seekable stream.
                        processStream.Seek(0, SeekOrigin.Begin);
                        SendTask = webClient.PutAsync(_ModuleURL + APIName, new StreamContent(processStream), ctx.ProgressTraitment.CreateCancelToken());
                    }
                    else
                        SendTask = webClient.GetAsync(_ModuleURL + APIName, HttpCompletionOption.ResponseContentRead, ctx.ProgressTraitment.CreateCancelToken());

                    SendTask.Wait();
                    Task<string> ReadAsString = SendTask.Result.Content.ReadAsStringAsync();
                    ReadAsString.Wait();
                    // The error JSON is checked before the HTTP status. A module error therefore
                    // throws LinkApiException even with a failing status code, and that exception
                    // is not retried by the IOException filter.
                    LinkApiExceptionOnError(ReadAsString.Result);
                    SendTask.Result.EnsureSuccessStatusCode();
                    results = ReadAsString.Result;
                }
                catch (Exception x) when (IsIOException(x))
                {
                    ctx.ProgressTraitment.CancelCheck();
                    if (tries > 0)
                    {
                        ctx.Logs.Warning(x);
                        ctx.ProgressTraitment.CancelableSleep(30000);
                    }
                    else
                        throw x;
                    continue;
                }
                catch
                {
                    ctx.ProgressTraitment.CancelCheck();
                    throw;
                }
                return results;
            }
            // Reached only when tries starts at zero or below, in which case no request is made.
            return null;
        }

        public void LinkApiProcess()
        {
            var timeRefresh = 2000;
            HttpClient webClient = GetWebClient();

            int errors = 0;
            bool fini = false;
            // AutoReset: the Set in finally wakes the poller from its 2000 ms wait at once, so it
            // sees fini without finishing the pause.
            var signal = new EventWaitHandle(false, EventResetMode.AutoReset);
            try
            {
                using (var logproc = this._Ctx.Logs.Do("traitement des modifications sur le serveur"))
                {
                    this._Ctx.Logs.DoStep("{0}/{1} ({2:P2}, {3} erreurs)", 0, 0, 0, 0);

                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        var webClient2 = CreateWebClient();
                        signal.WaitOne(timeRefresh);
                        while (!fini)
                        {
                            // thread de mesure d'avancement
                            try
                            {
                                var getresult = webClient2.GetAsync(_ModuleURL + "api_checkprogress", _Ctx.ProgressTraitment.CreateCancelToken());
                                getresult.Wait();
                                var readAsString = getresult.Result.Content.ReadAsStringAsync();
                                readAsString.Wait();

                                var avancement = SerializableJSON<LinkApiProgress>.LoadFromJSON(readAsString.Result);
                                if (avancement != null)
                                    logproc.StepArgs = new object[4] { avancement.done, avancement.todo, avancement.todo > 0 ? (float)avancement.done / avancement.todo : 0, avancement.err };
                            }
                            catch
                            { }
                            signal.WaitOne(timeRefresh);
                        }
                        webClient2.Dispose();
                    });

                    // tries is reset to 5 after every successful call, so it limits consecutive
                    // failures only. Only IO errors, or module errors flagged temporary, wait 30 s
                    // and retry; anything else is thrown.
                    var tries = 5;
                    while (!fini)
                    {
                        this._Ctx.ProgressTraitment.CancelCheck();
                        try
                        {
                            tries--;
                            var postresult = webClient.GetAsync(_ModuleURL + "api_process", this._Ctx.ProgressTraitment.CreateCancelToken());
                            postresult.Wait();
                            var readAsString = postresult.Result.Content.ReadAsStringAsync();
                            readAsString.Wait();
                            LinkApiExceptionOnError(readAsString.Result);

                            var advancement = SerializableJSON<LinkApiProgress>.LoadFromJSON(readAsString.Result);
                            tries = 5;

                            fini = advancement.done >= advancement.todo;
                            errors += advancement.err;
                            if (fini && errors > 0)
                                this._Ctx.Logs.Error("Le traitement sur le serveur a entraîné {0} erreurs. Vous pouvez consulter celles-ci dans les journaux de Prestashop.", errors);
                        }
                        catch (Exception ex)
                        {
                            this._Ctx.ProgressTraitment.CancelCheck();
                            bool tmpFailure = false;
                            if (IsIOException(ex))
                                tmpFailure = true;
                            else if (ex is LinkApiException)
                                tmpFailure = (ex as LinkApiException).Error.temporary;

                            if (tmpFailure && tries > 0)
                            {
                                this._Ctx.Logs.Warning(ex);
                                this._Ctx.ProgressTraitment.CancelableSleep(30000);
                            }
                            else
                                throw ex;
                        }
                    }
                }
            }
            finally
            {
                fini = true;
                signal.Set();
            }
        }

        /// <summary>
        /// retourne un ensemble de requête SQL correspondant au statut attendu 
        /// </summary>
        /// <param name="want">expression SQL attendue</param>
        /// <returns>une expression SQL correspondant au statut attendu</returns>
        internal string GetPublishedSQL(string want = "c.no_critmod")
        {
            // Returns a parenthesised subquery selecting want, ready to follow IN. The WHERE
            // conditions on c, m, sc and t reject the NULLs that the left joins produce when no
            // match exists, so rows without a critmod, modele, site publication or size label are
            // excluded. The kept rows are articles of the reference shop with positive pva, no
            // quarantine, and a size label other than "." or empty.
            return string.Format(@"(SELECT DISTINCT {0} 
                    FROM article AS a 
                    LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod)
                    LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)
                    LEFT JOIN si_critmod AS sc ON (sc.no_critmod = c.no_critmod ANd sc.no_si_site = {1})
                    LEFT JOIN libtaille AS t ON (t.no_libtaille = a.no_libtaille)
                    WHERE
                        a.quarantaine = 0 AND c.quarantaine = 0 AND m.quarantaine = 0 AND sc.published > 0 AND
                        t.libelle <> '.' AND t.libelle <> '' AND
                        a.no_magasin = {2} AND a.pva > 0
                    )", want, Configuration.NoSite, Configuration.NoMagasinRef);
        }



        /// <summary>
        /// Non-string or null input gives "". Otherwise "#" becomes "n°", "=" becomes ":", and CR,
        /// LF and tab become spaces before trimming. For example, "A#1=x\n" gives "An°1:x".
        /// </summary>
        internal string TTPGenericRef(object text_o)
        {
            var txt = text_o as string;
            if (txt == null) return "";
            if (txt.Contains("#"))
                txt = txt.Replace("#", "n°");
            if (txt.Contains("="))
                txt = txt.Replace("=", ":");
            if (txt.Contains("\n"))
                txt = txt.Replace("\n", " ");
            if (txt.Contains("\r"))
                txt = txt.Replace("\r", " ");
            if (txt.Contains("\t"))
                txt = txt.Replace("\t", " ");
            return txt.Trim();
        }

        /// <summary>
        /// Same "#" and "=" substitutions as TTPGenericRef, but line breaks, tabs and surrounding
        /// spaces are kept.
        /// </summary>
        internal string TTPGenericLabel(object text_o)
        {
            var txt = text_o as string;
            if (txt == null) return "";
            if (txt.Contains("#"))
                txt = txt.Replace("#", "n°");
            if (txt.Contains("="))
                txt = txt.Replace("=", ":");
            return txt;
        }

        /// <summary>
        /// Returns null for non-string, blank or invalid input, with IsMail checked on the
        /// untrimmed text. Otherwise returns the trimmed, lower-cased address.
        /// </summary>
        internal string TTPMail(object mail_o)
        {
            var txt = mail_o as string;
            if (txt == null || txt.Trim() == "" || !FormatString.IsMail(txt))
                return null;
            return txt.Trim().ToLower();
        }

        /// <summary>
        /// Turns each of , ; = : _ + into a space and collapses whitespace runs. It then drops
        /// characters outside the allowed class of letters, hyphen, dot, apostrophe and space, and
        /// trims. For example, "Ab_Cd  Ef2" gives "Ab Cd Ef". An empty result becomes "inconnu".
        /// </summary>
        internal string TTPName(object text_o)
        {
            var txt = text_o as string;
            if (txt == null) txt = "";
            txt = new Regex(@"[\,\;\=\:_\+]{1}", RegexOptions.Compiled).Replace(txt, " ");
            txt = new Regex(@"\s+", RegexOptions.Compiled).Replace(txt, " ");
            txt = new Regex(@"[^\p{L}-\.\'\ ]{1}", RegexOptions.Compiled).Replace(txt, "");
            txt = txt.Trim();
            if (txt == "")
                txt = "inconnu";
            return txt;
        }

    }
}
