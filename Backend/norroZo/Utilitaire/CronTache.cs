/*
 * Holds a cron-style schedule for one scheduled task as six value lists (minutes, hours, day of
 * month, month, year, weekday), finds the next matching minute after a given time, and runs the
 * task. Derived types, created from a plugin entry name by CreateFromOperation, supply the work by
 * overriding the protected Run. The public Run wraps that work with a child progress unit, a log
 * and error capture, then saves the last and next execution in the crontab table and can mail a
 * report. Rows are read through GetSQLFields and LoadCronFromDataReader and written back by
 * InstructionSave. SendFiles delivers result files, optionally zipped, by FTP variants, a local
 * folder, an internal message or e-mail.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using RepGestionSQL;
using RepGestionBase.Utilitaire.IMessage;
using System.IO;
using RepGestionBase;
using logger;
using RepCommon;
using NetworkLayer.Utilitaires;
using LoadResources;
using RepClient;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using RepGestionBase.Replication;
using RepMetier;
using TemplateObjet;
using PlugIns;
using norroZo.IMail;

namespace norroZo.Utilitaire
{
    /// <summary>
    /// Each instance mirrors one crontab row. The base protected Run does nothing, so a task's
    /// behaviour comes from the derived type built for its plugin.
    /// </summary>
    public class CronTache
    {
        // TAGS PASSAGES PAR FTP

        private bool _TmpCSV;

        /// <summary>
        /// Filled first by the derived Run and then by the public Run. IsError decides whether a
        /// report is sent under SendOnlyWhenError. Message becomes the report text and the public
        /// Run's return value. Attachments are added to the report mail.
        /// </summary>
        public class CronTacheRunOutArgs
        {
            public bool IsError = false;
            public string Message = "";
            public readonly List<UMessageAttachment> Attachments = new List<UMessageAttachment>();
        }

        /// <summary>
        /// SetDateString, NeedExecute and GetDateString take this lock so the six schedule arrays
        /// are replaced and read as one set. The lock is re-entered when SetDateString calls
        /// GetNextExecution, which calls NeedExecute; Monitor locks allow that on the same thread.
        /// </summary>
        protected readonly object ObjSyncCron = new object();

        /// <summary>
        /// Only used by _SendFTP, which copies it onto the FtpClient before connecting.
        /// </summary>
        public bool TmpCSV
        {
            get { return _TmpCSV; }
            set {_TmpCSV = value; }
        }

        /// <summary>
        /// Raised from _SendFTP, and only when a handler is attached before SendFiles is called.
        /// Each call carries the FTP client's per-file percent divided by the number of result
        /// slots.
        /// </summary>
        public event UploadProgressEventHandler UploadProgress;

        /// <summary>
        /// ResultsFiles and ResultsFinalNames are parallel arrays: a local path and the name to use
        /// at the destination. An empty path marks a slot to skip. With Compression, each file is
        /// zipped and both array entries are rewritten in place to point at the zip, so the
        /// caller's arrays change. The URL protocol picks the delivery, and an unknown protocol
        /// delivers nothing. Any failure is rethrown wrapped with the protocol name. DeleteFiles
        /// then removes whatever paths the arrays hold, whether or not delivery succeeded.
        /// </summary>
        public void SendFiles(ContexteReplicateur ctx,
                              VNWURL UploadURL,
                              string EmailAddress, 
                              string NoDestinataire,
                              string Destinataires,
                              string Subject, string Body,
                              string[] ResultsFiles, string[] ResultsFinalNames,
                              bool DeleteFiles, bool Compression)
        {
            try
            {
                // execution des taches en relations avec les fichiers de resultats
                if (ResultsFiles.Length != ResultsFinalNames.Length)
                {
                    // Mismatched lengths stop the call before any file is touched. The catch below
                    // wraps this exception like any other.
                    throw new UEG_Exception(UPCError.ReplicationDataError);
                }

                // si en compressé, on prepare en zip les résultats
                // on déplace les fichier en .zip
                if (Compression)
                {
                    // Each non-empty slot is compressed on its own, so three results give three
                    // separate zip files.
                    for (int i=0;i<ResultsFiles.Length;i++)
                    {
                        // Empty slots keep their empty path, and every later step tests for "" to
                        // skip them.
                        if (ResultsFiles[i] != "")
                        {
                            // finfo keeps the original location. Its folder is also used for the
                            // zip, even after the file has been renamed.
                            FileInfo finfo = new FileInfo(ResultsFiles[i]);

                            // The file is first renamed to its final name beside the original, so
                            // the zip entry and the file on disk share that name; a file that
                            // already has it stays as it is.
                            string path_orig = finfo.DirectoryName + "\\" + ResultsFinalNames[i];

                            // choix du fichier temporaire	
                            while (finfo.Name != ResultsFinalNames[i])
                            {
                                // A file already sitting at the final name is removed so the move
                                // can take its place. A failed delete is ignored, and the move
                                // then raises the problem instead.
                                try
                                {
                                    File.Delete(path_orig);
                                }
                                catch { };
                                // The move changes only the name, within the same folder, so the
                                // zip entry and the file on disk share the final name.
                                File.Move(
                                          ResultsFiles[i],
                                          path_orig
                                          );
                                // The loop body never runs more than once. It acts as an "if" that
                                // break leaves right after the move.
                                break;
                            }

                            // on cree le flux
                            FileInfo nfinfo = new FileInfo(path_orig);

                            // NewEndName becomes both the zip's file name and the new final name
                            // for the destination.
                            string NewEndName;

                            // The extension is replaced, e.g. "export.2024.csv" becomes
                            // "export.2024.zip".
                            if (nfinfo.Name.IndexOf('.') >= 0)
                            {
                                NewEndName = nfinfo.Name.Substring(0, nfinfo.Name.LastIndexOf('.')) + ".zip";
                            }
                            else
                            {
                                // A name with no dot just gets the suffix, e.g. "report" becomes
                                // "report.zip".
                                NewEndName = nfinfo.Name + ".zip";
                            }

                            // The zip is written in the same folder as the original file, under
                            // the new name.
                            string path_dest = finfo.DirectoryName + "\\" + NewEndName;

                            // FileMode.Create replaces any existing file of that name.
                            FileStream destZip = new FileStream(path_dest,
                                                        FileMode.Create);

                            try
                            {
                                // on crée le flux de sortie
                                ZipSecurizedArchive zip = new ZipSecurizedArchive(destZip);
                                zip.Password = null;
                                try
                                {
                                    // The entry inside the archive carries the final name, not any
                                    // earlier temporary name.
                                    zip.AddFile(path_orig, ResultsFinalNames[i]);
                                }
                                finally
                                {
                                    // The archive is closed even when adding the file fails, so it
                                    // is finished before its underlying stream is closed below.
                                    zip.Close();
                                }
                            }
                            finally
                            {
                                // Closing the stream in its own finally releases the zip's file
                                // handle even if creating or closing the archive throws.
                                destZip.Close();
                            }

                            // on supprime le fichier original
                            try
                            {
                                // The unzipped copy is no longer needed once the archive holds it.
                                File.Delete(path_orig);
                            }
                            catch
                            {
                            }; // si on n'y arrive pas le fichier sera effacé apres de toute facon

                            // on fait pointer le résultat sur le bon fichier
                            ResultsFiles[i] = path_dest;
                            // From here on, the delivery and the final cleanup work on the zip
                            // instead of the original.
                            ResultsFinalNames[i] = NewEndName;
                        }
                    }
                }

                // The protocol is compared in lower case, so "FTP" and "ftp" take the same path.
                switch (UploadURL.Protocol.ToLower())
                {
                        // protocole FTP
                    case "sftp":
                    case "pftps":
                    case "ftps":
                    case "pftp":
                    case "ftp":
                        // All five FTP-style schemes share one path. The URL, protocol included,
                        // is handed to FtpClient in _SendFTP.
                        _SendFTP (ctx, UploadURL, ResultsFiles, ResultsFinalNames);
                      break;
                    
                        // support de type file
                    case "file":
                        // Forward slashes become the platform separator and a trailing separator
                        // is added, e.g. "C:/out" becomes "C:\out\" on Windows, so final names can
                        // be appended directly. An empty path is left empty.
                        string destDir = UploadURL.Path.Replace(Path.AltDirectorySeparatorChar,Path.DirectorySeparatorChar);
                        if (destDir.Length > 0 && destDir[destDir.Length - 1] != Path.AltDirectorySeparatorChar && destDir[destDir.Length - 1] != Path.DirectorySeparatorChar)
                        {
                            destDir = destDir + Path.DirectorySeparatorChar;
                        }

                        // Files are moved, not copied. After this case the source paths no longer
                        // exist, so the DeleteFiles cleanup finds nothing to remove for them.
                        for (int i = 0; i < ResultsFiles.Length; i++)
                        {
                            // Any earlier result of the same name is deleted first, because
                            // File.Move does not overwrite. File.Delete does not fail when there
                            // is no such file, so a first delivery works.
                            if (ResultsFiles[i] != "")
                            {
                                // on effece le anciens resultats
                                File.Delete(destDir + ResultsFinalNames[i]);
                                // on met à jour la marque le l'intie-côté
                                File.Move(ResultsFiles[i], destDir + ResultsFinalNames[i]);
                            }
                        }
                    break;

                    // precedence sur le email
                    case "imsg":

                        // The array keeps one slot per result, so skipped slots stay null in what
                        // is sent. Recipients come from Destinataires split on ';', not from
                        // EmailAddress.
                        UMessageAttachment[] att = new UMessageAttachment[ResultsFiles.Length];
                        for (int i = 0; i < ResultsFiles.Length; i++)
                        {
                            if (ResultsFiles[i] != "")
                            {
                                // The attachment carries the final name, which is the zip name
                                // when Compression was set.
                                att[i] = UMessageAttachment.CreateFromFile(ResultsFiles[i], ResultsFinalNames[i], 
                                    null, false);
                            }
                        }

                        // envoi du message sur les ligne du destinataire
                        ctx.Daemon.SendUMessage(ctx, Subject, Body, Destinataires.Split(';'),
                            LoadPack.Translate("Rapports de tâches"),                    
                            att, LoadPack.Translate("Robot de tâche automatisées"));
                      break;

                    // precedence sur le email
                    case "email":
                        // Unlike the imsg case, this one uses EmailAddress and sends through
                        // UMessage.Send with the context.
                        IMail.UMessage mess = new IMail.UMessage();

                        // Addresses are split on ';' and each one is trimmed, so "one; two" gives
                        // two recipients. An empty EmailAddress gives a single empty recipient.
                        string[] to = EmailAddress.Split(new char[] { ';' });
                        foreach (string em in to)
                        {
                            mess.AddRecipient(em.Trim());
                        }

                        // les titres
                        mess.Subject = Subject;
                        // BigBody receives the caller's Body text unchanged.
                        mess.BigBody = Body;

                        // on ajoute les pieces jointes
                        if (ResultsFiles != null)
                        {
                            // Empty slots are skipped, as in the other cases.
                            for (int i = 0; i < ResultsFiles.Length; i++)
                            {
                                if (ResultsFiles[i] != "")
                                    mess.AddAttachment(UMessageAttachment.CreateFromFile(ResultsFiles[i],ResultsFinalNames[i], null, false));
                            }
                        }                            
                        
                        // on les envoi
                        mess.Send(ctx);
                      break;

                    // Any other protocol delivers nothing and raises no error. DeleteFiles can
                    // still remove the results.
                    default:
                      break;
                }
                    

            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception, and the protocol is shown
                // in lower case as it was in the switch.
                throw new Exception(LoadPack.StringFormat("Erreur lors de la sauvegarde du résultat sur le support choisi ({0})", UploadURL.Protocol.ToLower()), e);
            }
            finally
            {
                // on  supprime obligatoirement le fichier compressé que l'on a généré
                if(DeleteFiles)
                {
                    // This runs on success and on failure. After compression these are the zip
                    // paths. The Exists test skips files that a file delivery has already moved
                    // away.
                    for (int i = 0; i < ResultsFiles.Length; i++)
                    {
                        if (ResultsFiles[i] != "" && File.Exists(ResultsFiles[i]))
                        {
                            File.Delete(ResultsFiles[i]);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// A single FtpClient, built with the daemon's proxy setting, uploads every non-empty slot
        /// under its final name. Cancellation through ctx.ProgressTraitment is checked after login
        /// and after each delete and upload.
        /// </summary>
        private void _SendFTP(ContexteReplicateur ctx,
                              VNWURL UploadURL,
                              string[] ResultsFiles, string[] ResultsFinalNames)
        {
            // The client takes its target from UploadURL, so host, credentials and remote folder
            // all come from that URL.
            FtpClient Client = new FtpClient(ctx.Daemon.Config.Proxy);
            Client.TmpCSV = this.TmpCSV;
            Client.URL = UploadURL;

            // on charge le progression des fichiers
            if (UploadProgress != null)
            {
                // Forwarding is hooked only when this object has listeners.
                Client.UploadProgress +=
                    delegate(FtpClient _Client, FtpClient.UploadProgressEventArgs Args)
                    {
                        // Progress is divided by the slot count, e.g. 80 percent on a file out of
                        // four slots is reported as 20 by integer division. The test keeps an
                        // empty array from dividing by zero.
                        if (ResultsFiles.Length != 0)
                        {
                            UploadProgress(
                                this, 
                                new CronTache.UploadProgressEventArgs(Args.RemoteFileName, Args.PercentProgress / ResultsFiles.Length)
                                );
                        }
                    };
            }

            try
            {
                // The login uses the child progress unit, so a cancel during the connection
                // reaches the caller's treatment.
                Client.Login(ctx.ProgressTraitment);

                // evite d'envoyer la progression au client avant le connect
                ctx.ProgressTraitment.CancelCheck();

                // on envoi les fichiers en ftp
                for (int i = 0; i < ResultsFiles.Length; i++)
                {
                    // Empty slots are neither deleted nor uploaded remotely.
                    if (ResultsFiles[i] != "")
                    {
                        // The remote file is deleted before the upload; a failure, such as the
                        // file not being there, is ignored, but not a cancel.
                        try
                        {
                            Client.DeleteRemoteFile(
                                                    ctx.ProgressTraitment,
                                                    ResultsFinalNames[i]
                                                    );
                        }
                        catch { };
                        // Checked between the delete and the upload so a cancel is seen before the
                        // transfer starts.
                        ctx.ProgressTraitment.CancelCheck();

                        Client.Upload(
                            ctx.ProgressTraitment,
                            ResultsFiles[i],
                            ResultsFinalNames[i]
                            );
                        // Checked after each file, so a cancel stops the loop before the next file
                        // and goes to the finally.
                        ctx.ProgressTraitment.CancelCheck();
                    }
                }
            }
            finally
            {
                // The connection is always closed, even when the login or an upload fails or is
                // cancelled.
                Client.Close();
            }
        }

        /// <summary>
        /// Every column is aliased as alias_column, e.g. alias "c" gives "c.libelle AS c_libelle".
        /// LoadCronFromDataReader reads these names back with the same alias. Both execution dates
        /// pass through UPPER before StringSQL.FromSQLUDateTime parses them. nextexecution is not
        /// selected, because it is recomputed on load.
        /// </summary>
        public static string GetSQLFields(string alias_crontab)
        {
            return string.Format(
                "{0}.no_crontab AS {0}_no_crontab, {0}.no_profil AS {0}_no_profil, {0}.libelle AS {0}_libelle, {0}.operation AS {0}_operation, {0}.args AS {0}_args, {0}.options AS {0}_options, " +
                "UPPER({0}.lastexecution) AS {0}_lastexecution, " +
                "{0}.minutes AS {0}_minutes, {0}.heures AS {0}_heures, {0}.jom AS {0}_jom, {0}.mois AS {0}_mois, {0}.annee AS {0}_annee, {0}.jos AS {0}_jos, " +
                "{0}.no_rep_replicateur AS {0}_no_rep_replicateur, {0}.send_report_to AS {0}_send_report_to, " +
                "UPPER({0}.lastexecution_we) AS {0}_lastexecution_we",
                alias_crontab
                );
        }

        /// <summary>
        /// The numbers are put into an IN list by StringSQL.GenerationINCote. The reader hands each
        /// result set to loadCronTache_DatasTraitment, which fills the list passed as
        /// ContextReturnData, so the list is complete once Execute returns. An empty Nos gives
        /// whatever that helper produces for no values.
        /// </summary>
        public static CronTache[] LoadFromNo(ProgressTraitment LoadTraitment, IDbConnection SqlConnection, params string[] Nos)
        {
            List<CronTache> AllCrons = new List<CronTache>();

            SQLDirectReader loadCrons = new SQLDirectReader(SqlConnection,
                "SELECT " + GetSQLFields("c") +
                " FROM crontab AS c" +
                " WHERE c.no_crontab IN (" + StringSQL.GenerationINCote(Nos) + ")");
            // The list travels through the reader, because the static handler has no other way to
            // reach it.
            loadCrons.ContextReturnData = AllCrons;
            loadCrons.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(loadCronTache_DatasTraitment);

            loadCrons.Execute(LoadTraitment);

            return AllCrons.ToArray();
        }

        /// <summary>
        /// A row that fails to build is dropped silently, e.g. when its plugin is unknown or a read
        /// column is NULL, which makes GetString throw. The result can therefore hold fewer tasks
        /// than the numbers asked for.
        /// </summary>
        private static void loadCronTache_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            List<CronTache> AllCrons = (List<CronTache>)Reader.ContextReturnData;

            while (SqlDataResult.DataReader.Read())
            {
                // Checked before each row so a cancel stops a long read between rows.
                Reader.CancelCheck();
                try
                {
                    // The alias must match the one used for GetSQLFields in LoadFromNo.
                    CronTache cron = CronTache.LoadCronFromDataReader(SqlDataResult.DataReader,"c");
                    AllCrons.Add (cron);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The operation column is read first and picks the plugin class, so the returned object is
        /// the derived task type. The other columns are then copied onto it. Every column is read
        /// with GetString or GetInt32, so a NULL in any of them throws.
        /// </summary>
        public static CronTache LoadCronFromDataReader(IDataReader DataReader,string alias_crontab)
        {
            CronTache cron = CronTache.CreateFromOperation(DataReader.GetString(DataReader.GetOrdinal(alias_crontab + "_operation")));

            cron.NoTache = DataReader.GetString(DataReader.GetOrdinal(alias_crontab + "_no_crontab"));
            cron.NoReplicateur = DataReader.GetString(DataReader.GetOrdinal(alias_crontab + "_no_rep_replicateur"));
            cron.NoProfil = DataReader.GetString(DataReader.GetOrdinal(alias_crontab + "_no_profil"));
            cron.Libelle = DataReader.GetString(DataReader.GetOrdinal(alias_crontab + "_libelle"));
            cron.Config = DataReader.GetString(DataReader.GetOrdinal(alias_crontab + "_args"));
            // The stored integer is cast straight to the flag set, so unknown bits are kept as
            // they are.
            cron.Flags = (CronTabOptions)DataReader.GetInt32(DataReader.GetOrdinal(alias_crontab + "_options"));
            cron.LastExecution = StringSQL.FromSQLUDateTime(DataReader.GetString(DataReader.GetOrdinal(alias_crontab + "_lastexecution")));
            cron.LastExecutionWithoutError = StringSQL.FromSQLUDateTime(DataReader.GetString(DataReader.GetOrdinal(alias_crontab + "_lastexecution_we")));
            cron.SendReportTo = DataReader.GetString(DataReader.GetOrdinal(alias_crontab + "_send_report_to"));

            // In this overload, weekday comes before month and year. SetDateString also computes
            // NextExecution from the current time, and that value is replaced below.
            cron.SetDateString(DataReader.GetString(DataReader.GetOrdinal(alias_crontab + "_minutes")),
                               DataReader.GetString(DataReader.GetOrdinal(alias_crontab + "_heures")),
                               DataReader.GetString(DataReader.GetOrdinal(alias_crontab + "_jom")),
                               DataReader.GetString(DataReader.GetOrdinal(alias_crontab + "_jos")),
                               DataReader.GetString(DataReader.GetOrdinal(alias_crontab + "_mois")),
                               DataReader.GetString(DataReader.GetOrdinal(alias_crontab + "_annee")));

            // A last run stamped two or more calendar years back is moved to exactly one year
            // before now, so the search for the next run starts near the present and not decades
            // ago.
            if ((cron.LastExecution.Year < (DateTime.Now.Year - 1)))
            {
                cron.LastExecution = DateTime.Now.AddYears(-1);
            }

            // NextExecution is the first match after the stored last run, so a run missed while
            // the service was down comes out as past due.
            cron.NextExecution = cron.GetNextExecution(cron.LastExecution);

            return cron;
        }

        /// <summary>
        /// Builds save instructions for the system tasks a new profile gets. Each CronTache here is
        /// a plain base instance used only to produce its InstructionSave row. NoTache is empty on
        /// all of them, so each one becomes an insert. The update search task is added only on the
        /// master.
        /// </summary>
        public static RepGestionBase.Replication.Instructions CreateCronTaskForNewRep(string No_Profil, string User,bool IsMaster)
        {
            RepGestionBase.Replication.Instructions instrs = new RepGestionBase.Replication.Instructions();

            // purge temp tout les soirs à minuit
            CronTache cron = new CronTache();
            // The setter clears any cached plugin info. The entry name is saved as the operation
            // column, which LoadCronFromDataReader later uses to pick the class.
            cron.PluginEntryName = "RepDaemon|RepDaemon.TachesCron.PurgeTempFiles";
            // Flags already start with OSDInform and SendOnlyWhenError, so each task here keeps
            // both in addition to SystemTask.
            cron.Flags |= CronTabOptions.SystemTask;
            // Minute 0 and hour 0 with every other field "*" gives a run each day at midnight.
            cron.SetDateString("0", "0", "*", "*", "*", "*");
            cron.NoProfil = No_Profil;
            cron.Libelle = LoadPack.Translate("Purge du répertoire temporaire");
            // InstructionSave stores the label lower-cased and uses now as the last execution.
            instrs.Add(cron.InstructionSave());

            // test de la mise à jour tout les lundis matin à 6h
            if (IsMaster)
            {
                cron = new CronTache();
                cron.PluginEntryName = "RepDaemon|RepDaemon.TachesCron.SearchUpdate";
                cron.Flags |= CronTabOptions.SystemTask;
                cron.Flags |= CronTabOptions.SendOnlyWhenError;
                cron.SendReportTo = User;
                // Weekday 1 is Monday, because DayOfWeek counts Sunday as 0. This runs at 06:00 on
                // Mondays and reports failures to User.
                cron.SetDateString("0", "6", "*", "1", "*", "*");
                cron.NoProfil = No_Profil;
                cron.Libelle = LoadPack.Translate("Recherche de mises à jour");
                instrs.Add(cron.InstructionSave());
            }

            // retablissement des taches pour les regeneration généralement si celles ci sont tombé 
            // en erreurs dans les autres testes
            cron = new CronTache();
            cron.PluginEntryName = "RepDaemon|RepDaemon.TachesCron.RepostOperations";
            cron.Flags |= CronTabOptions.SystemTask;
            cron.Flags |= CronTabOptions.SendOnlyWhenError;
            // Every day at 22:00. It has no SendReportTo, so no report is mailed.
            cron.SetDateString("0", "22", "*", "*", "*", "*");
            cron.NoProfil = No_Profil;
            cron.Libelle = LoadPack.Translate("Remise en exploitation des opérations râtées");
            instrs.Add(cron.InstructionSave());

            // maintenance automatique chaque fin de semaine le lundi matin à 7h
            cron = new CronTache();
            cron.PluginEntryName = "RepDaemon|RepDaemon.TachesCron.BDDMaintenance";
            cron.Flags |= CronTabOptions.SystemTask;
            cron.Flags |= CronTabOptions.SendOnlyWhenError;
            // Mondays at 07:00, an hour after the update search on the master.
            cron.SetDateString("0", "7", "*", "1", "*", "*");
            cron.NoProfil = No_Profil;
            cron.Libelle = LoadPack.Translate("Maintenance hebdomadaire de la base");
            instrs.Add(cron.InstructionSave());

            return instrs;
        }


        // retourne vrai si un bit est à 1 faux si non
        private bool bit_is_set(int[] table, int value)
        {
            // valeurs vides on retourne toujours vrai
            if (table == null || table.Length == 0)
            {
                // MakeConsistent returns null for "*", so a wildcard field matches any value.
                return true;
            }

            // A plain linear scan, with no need for the list to be sorted.
            foreach (int i in table)
            {
                if (i == value)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The search starts one minute after LastExecution. Minutes and then hours are moved to
        /// the first allowed value not below the current one, rolling into the next hour or day.
        /// The year and the day, month and weekday lists are then checked. When no match exists, it
        /// returns a year-2000 date, which callers test with Year &gt; 2000. The scans take the
        /// first list value not below the current one, so they give the nearest match when the
        /// lists are in ascending order.
        /// </summary>
        public DateTime GetNextExecution(DateTime LastExecution)
        {
            // Seconds are dropped and one minute added. A task last run at 06:00:30 is searched
            // from 06:01, so it cannot match the minute it just used.
            DateTime now = 
                new DateTime(LastExecution.Year, LastExecution.Month, LastExecution.Day, 
                             LastExecution.Hour, LastExecution.Minute, 0).AddMinutes(1);

            // first_min and first_hour stay 0 when their field is "*". Whenever a later step rolls
            // forward, the time lands on these values.
            int first_min = 0;
            int first_hour = 0;
            bool res;

            //--
            // MINUTES
            //--
            if (_Minutes != null && _Minutes.Length > 0)
            {
                res = false;
                first_min = _Minutes[0];
                for (int i = 0; i < _Minutes.Length; i++)
                {
                    // With minutes {0,30}: from 06:15 this gives 06:30, and from 06:45 nothing
                    // matches, so the block below gives 07:00.
                    if (now.Minute <= _Minutes[i])
                    {
                        res = true;
                        // on recale avec les minutes
                        now = new DateTime(now.Year, now.Month, now.Day, now.Hour, _Minutes[i], 0);
                        break;
                    }
                }
                if (!res)
                {
                    // AddHours carries into the next day or month as needed, e.g. 23:45 rolls to
                    // 00:00 the next day.
                    now = (new DateTime(now.Year, now.Month, now.Day, now.Hour, first_min, 0)).AddHours(1);
                }
            }
            
            //--
            // HEURES
            //--
            if (_Heures != null && _Heures.Length > 0)
            {
                res = false;
                first_hour = _Heures[0];
                for (int i = 0; i < _Heures.Length; i++)
                {
                    // A later allowed hour resets the minute to first_min. The same hour keeps the
                    // minute chosen above. With hours {6}, 05:30 becomes 06:00, while 06:30 stays.
                    if (now.Hour < _Heures[i])
                    {
                        res = true;
                        // on recale avec les minutes
                        now = new DateTime(now.Year, now.Month, now.Day, _Heures[i], first_min, 0);
                        break;
                    }
                    if (now.Hour == _Heures[i])
                    {
                        res = true;
                        break;
                    }
                }
                if (!res)
                {
                    // No allowed hour remains today, so the search moves to the first allowed hour
                    // tomorrow, e.g. hours {6} from 07:01 gives 06:00 the next day.
                    now = (new DateTime(now.Year, now.Month, now.Day, first_hour, first_min, 0)).AddDays(1);
                }
            }

            // The loop repeats only when the year check jumped to a later year, so the day scan
            // runs again from that year's first day.
            do
            {
                res = false;

                //--
                // ANNEE
                //--
                if (_Annee != null && _Annee.Length > 0)
                {
                    bool found = false;

                    for (int i = 0; i < _Annee.Length; i++)
                    {
                        // A later listed year moves the search to the first of January of that
                        // year at first_hour:first_min. A matching year keeps the current date.
                        if (now.Year < _Annee[i])
                        {
                            res = true;
                            found = true;
                            // on recale avec les minutes
                            now = new DateTime(_Annee[i], 1, 1, first_hour, first_min, 0);
                            break;
                        }
                        if (now.Year == _Annee[i])
                        {
                            found = true;
                            break;
                        }
                    }

                    // impossible de trouver la prochaine année on retourne la date de fin
                    if (found == false || now.Year > (DateTime.Now.Year + 20))
                    {
                        // The year-2000 value is the "no next run" marker. It is also returned
                        // when the search would land more than 20 years past the current year.
                        return new DateTime(2000, 1, 1);
                    }
                }

                //--
                // ON MET A JOUR LE MOIS DE 12 MOIS
                //--
                if ((_JdS != null && _JdS.Length > 0) || (_Jours != null && _Jours.Length > 0) || (_Mois != null && _Mois.Length > 0))
                {
                    int count = 0;
                    int year;

                    // NeedExecute checks all six lists on each candidate, minute and hour
                    // included. The first candidate keeps the time found above, and later ones use
                    // first_hour:first_min.
                    for(year=now.Year;!NeedExecute(now);)
                    {
                        // The cap is 1461 days, four years counting one leap day. Day of month 31
                        // with month 2 never matches, so such a schedule ends here with the
                        // marker.
                        if (count++ > 1461) // 4 ans plus des poussières car il peut y avoir des années bisectiles
                        {
                            return new DateTime(2000, 1, 1);
                        }

                        // Each step goes to the next day at the first allowed time.
                        now = new DateTime(now.Year, now.Month, now.Day, first_hour, first_min, 0).AddDays(1);
                    }
                }
            }
            while (res);

            return now;
        }

        /// <summary>
        /// True when every set list contains the matching part of Now. The weekday comes from
        /// DayOfWeek, so the list counts 0 to 6 from Sunday.
        /// </summary>
        public bool NeedExecute(DateTime Now)
        {
            lock (ObjSyncCron)
            {
                // Day of month and weekday must both match. Day 13 with weekday 5 fires only on a
                // Friday that falls on the 13th.
                if (this.bit_is_set(_Minutes, Now.Minute) &&
                    this.bit_is_set(_Heures, Now.Hour) &&
                    this.bit_is_set(_Mois, Now.Month) &&
                    this.bit_is_set(_Annee, Now.Year) &&
                    this.bit_is_set(_JdS, (int)Now.DayOfWeek) &&
                    this.bit_is_set(_Jours, Now.Day))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// True when the next run after Start falls in the range that excludes Start and includes
        /// End. GetNextExecution already searches from the minute after Start, and the year-2000
        /// marker fails the test for any Start after it.
        /// </summary>
        public bool NeedExecute(DateTime Start, DateTime End)
        {
            DateTime exe = GetNextExecution(Start);
            // un test si il y à une prochaine execution dans le cadre fournit
            if (exe > Start && exe <= End)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns one comma-separated field into integers in the order given. "*" gives null,
        /// meaning any value. A value out of range is replaced by min, e.g. "5,75" for minutes
        /// gives {5,0}. A min and max of -1, used for years, skip the check. A non-numeric or empty
        /// item makes Convert.ToInt32 throw.
        /// </summary>
        private int[] MakeConsistent(string Str, int min, int max)
        {
            if (Str == "*")
            {
                return null;
            }

            string[] bloc = Str.Split(new char[] { ',' });
            int[] intbloc = new int[bloc.Length];

            for (int i = 0; i < bloc.Length; i++)
            {
                intbloc[i] = Convert.ToInt32(bloc[i]);

                //--
                // on controle les bornes
                //--
                if (min > -1 && max > -1)
                {
                    if (intbloc[i] < min || intbloc[i] > max)
                    {
                        intbloc[i] = min;
                        continue;
                    }
                }
            }

            return intbloc;
        }

        /// <summary>
        /// Expects six fields separated by single spaces, in the order minutes, hours, day of
        /// month, month, year, weekday, which is the order GetDateString writes. Fewer than six
        /// fields throw IndexOutOfRangeException. A double space yields an empty field, which
        /// MakeConsistent rejects.
        /// </summary>
        public void SetDateString(string DateString)
        {
            lock (ObjSyncCron)
            {
                string[] t = DateString.Split(new char[] { ' ' });

                _Minutes = MakeConsistent(t[0], 0, 59);
                _Heures = MakeConsistent(t[1], 0, 23);
                _Jours = MakeConsistent(t[2], 1, 31);
                _Mois = MakeConsistent(t[3], 1, 12);
                _Annee = MakeConsistent(t[4], -1, -1);
                _JdS = MakeConsistent(t[5], 0, 6);

                // The next run is computed from the current time, not from LastExecution.
                this.NextExecution = GetNextExecution(System.DateTime.Now);
            }
        }

        /// <summary>
        /// The parameter order puts weekday before month and year, unlike the single-string form.
        /// The values still end up in the same fields.
        /// </summary>
        public void SetDateString(string MinutePart, string HeurePart, string JourDuMoisPart, string JourSemainePart, string MoisPart, string AnneePart)
        {
            lock (ObjSyncCron)
            {
                _Minutes = MakeConsistent(MinutePart, 0, 59);
                _Heures = MakeConsistent(HeurePart, 0, 23);
                _Jours = MakeConsistent(JourDuMoisPart, 1, 31);
                _Mois = MakeConsistent(MoisPart, 1, 12);
                _Annee = MakeConsistent(AnneePart, -1, -1);
                _JdS = MakeConsistent(JourSemainePart, 0, 6);

                this.NextExecution = GetNextExecution(System.DateTime.Now);
            }
        }

        /// <summary>
        /// Reverses MakeConsistent. Null or empty gives "*", and otherwise the values are joined
        /// with commas, e.g. {0,30} gives "0,30". Substring(1) drops the leading comma that the
        /// loop adds.
        /// </summary>
        private string PutBloc(int[] bits)
        {
            if (bits == null || bits.Length == 0)
            {
                return "*";
            }

            string str = "";

            foreach (int i in bits)
            {
                str = str + "," + i;
            }

            return str.Substring(1);
        }

        /// <summary>
        /// Produces the string that SetDateString(string) reads back, e.g. "0 6 * * * 1" for 06:00
        /// on Mondays.
        /// </summary>
        public string GetDateString()
        {
            lock (ObjSyncCron)
            {
                return PutBloc(_Minutes) + " " +
                       PutBloc(_Heures) + " " +
                       PutBloc(_Jours) + " " +
                       PutBloc(_Mois) + " " +
                       PutBloc(_Annee) + " " +
                       PutBloc(_JdS);
            }
        }

        /// <summary>
        /// Clamps the percent to the range 0 to 100 and sends it with the styled task label. When
        /// several steps exist, the current step's title is added on a second line. OSDInform
        /// pushes to the local display, and otherwise BackupCenterInform pushes toward the
        /// profile's machine. With neither flag nothing is sent, and OSDInform wins when both are
        /// set.
        /// </summary>
        private void SetProgression(ContexteReplicateur ctx, int progression)
        {
            // contionnement des valeurs
            if (progression > 100)
            {
                progression = 100;
            }
            if (progression < 0)
            {
                progression = 0;
            }

            string title = TemplateObjet.API.FormatString.Style(Libelle);
            // The step title is added only while the current index is inside the step list and
            // there is more than one step.
            if (ctx.ProgressTraitment.Stats.CurrentStepIndex < ctx.ProgressTraitment.Stats.NbSteps && ctx.ProgressTraitment.Stats.NbSteps > 1)
            {
                string str = ctx.ProgressTraitment.Stats[ctx.ProgressTraitment.Stats.CurrentStepIndex].Title;
                if (str != "")
                {
                    title += "\n(" + str + ")";
                }
            }

            // envois de la progression
            if ((Flags & CronTabOptions.OSDInform) > 0)
            {
                ctx.Daemon.PushProgression(ctx.ProgressTraitment, title, progression);
            }
            else if ((Flags & CronTabOptions.BackupCenterInform) > 0)
            {
                // on envoi la progression sur la machine d'origine
                ctx.Daemon.PushProgression(ctx.ProgressTraitment, title, NoProfil, progression);
            }                               
        }
        
        /// <summary>
        /// The plugin's CallEntry type is built with Activator.CreateInstance, which needs a
        /// parameterless constructor. A type that is not a CronTache makes the "as" cast return
        /// null and raise the second error. The name is written to the field, not the property, so
        /// PluginInfos is looked up again when first read.
        /// </summary>
        public static CronTache CreateFromOperation(string PluginEntryName)
        {
            PluginCronTache PluginInfos = PluginManager.DefaultManager.SearchCronTaskByEntryName(PluginEntryName);

            if (PluginInfos == null)
            {
                throw new ArgumentException(LoadPack.StringFormat("Le plugin «{0}» pour la tâche CRON souhaitée est introuvable !", PluginEntryName));
            }

            CronTache Cron = Activator.CreateInstance(PluginInfos.CallEntry) as CronTache;

            if (Cron == null)
            {
                throw new ArgumentException(LoadPack.StringFormat("Le plugin de la tâche cron «{0}» n'est pas correct ou n'a pas été trouvé !",PluginInfos.Name));
            }

            Cron._PluginEntryName = PluginEntryName;

            return Cron;
        }

        /// <summary>
        /// Runs the task once and returns its message. A child progress unit and context carry
        /// cancels and progress back to the caller's treatment. The derived Run executes inside a
        /// fresh log, unless the rights check refuses it or it is late under DoNotIfInLate. Its
        /// exceptions become OutArgs errors. Then the crontab row is updated, a report may be
        /// mailed, and NextExecution is recomputed whatever happens.
        /// </summary>
        public string Run(ContexteReplicateur originalCtx, string ServiceName)
        {
            CronTache.CronTacheRunOutArgs OutArgs = new CronTacheRunOutArgs();

            //--
            //-- on les écries dans le suivie du processus dans les resultats (dans les arguments passés par référence)
            //--
            DateTime bg = DateTime.Now;
            DateTime en;
            ULog Log = null;
            //--
            //--
            //-- et on demarre le processant ... je prépare les taches à faire virtuellement (je ne décompose pas tout de suite)
            //-- je prépare les taches réelles à faire
            //--
            //--    
            ProgressTraitment ProgUnit = new ProgressTraitment(originalCtx.ProgressTraitment.Logs, "crontask - traitment - " + NoTache);
            // Registering with the caller's treatment is what lets a cancel of the caller reach
            // the task through ProgUnit.
            try
            {
                // on enregistre l'unité de progression spécifique 
                // les retours de Cancel de la cron remonteront à la stucture principale d'origine
                originalCtx.ProgressTraitment.Register(ProgUnit);

                // The new context shares the caller's environment and SQL connection but reports
                // progress through ProgUnit.
                ContexteReplicateur ctx = new ContexteReplicateur(
                    ProgUnit,
                    originalCtx.RepEnvironment, originalCtx.SqlConnection
                    );

                try
                {
                    // progressions internes
                    ProgressStats.ChangeGeneralProgressionEventHandler progh =
                       delegate(ProgressStats stat, int perc)
                       {
                           // Every overall progress change of the child unit goes to
                           // SetProgression, so the display follows the task's own steps.
                           SetProgression(ctx, perc);
                       };
                    // Steps left from an earlier run are cleared before the handler is attached.
                    ctx.ProgressTraitment.Stats.ClearSteps();
                    ctx.ProgressTraitment.Stats.ChangeGeneralProgression += progh;

                    try
                    {
                        //----------------------------
                        // ici on execute la tache cron
                        //    l'indicateur d'erreur est mis à jour
                        //---------------------------            
                        try
                        {
                            // initialisation
                            SetProgression(ctx, 0);

                            // test si l'on peut : certaines taches peuvent être limitées
                            if (!this.CanExecute(ctx))
                            {
                                // The refusal is caught just below and becomes an error result,
                                // not an exception leaving Run.
                                throw new UEG_Exception(UPCError.CronTabNotAllowed);
                            }

                            // DoNotIfInLate matters only when InLate is true, meaning more than an
                            // hour away from the stored NextExecution. The difference is absolute,
                            // so being early counts as well.
                            if ((Flags & CronTabOptions.DoNotIfInLate) == 0 || InLate == false)
                            {
                                // on attache un nouveau log
                                Log = ctx.Logs.OpenLog(LogName, null, false, true);

                                // The log is made current for the task's code only inside this
                                // using block.
                                using (ctx.UseLog(Log, false))
                                {
                                    if ((Flags & CronTabOptions.DebugMode) != 0)
                                    {
                                        Log.DebugMode = true;
                                    }

                                    // This calls the protected overload, which is where the
                                    // derived task does its work.
                                    Run(ctx, OutArgs);
                                }
                            }
                            else
                            {
                                throw new Exception(LoadPack.Translate("Exécution de la tâche annulée car elle a plus d'une heure de retard sur l'horaire prévu"));
                            }
                        }
                        catch (Exception e)
                        {
                            // Every failure ends here, including the rights and lateness refusals.
                            // The full exception text is kept, and Run goes on to save and report.
                            OutArgs.IsError = true;
                            OutArgs.Message = e.ToString();
                        }
                        finally
                        {
                            // The display always reaches 100, even after a failure.
                            SetProgression(ctx, 100);
                        }

                        // on met à jour la dernière date d'execution
                        en = DateTime.Now;
                    }
                    finally
                    {
                        // The handler is detached so later progress on this unit no longer reaches
                        // SetProgression.
                        ctx.ProgressTraitment.Stats.ChangeGeneralProgression -= progh;
                    }
                }
                finally
                {
                    // on ne met pas à jour puisque l'on est à la racine justement
                    originalCtx.ProgressTraitment.Unregister(ProgUnit);
                    // on remet la main sur l'original
                    ctx = originalCtx;
                }

                //-------------------------------------------
                // sauverouilage de la prochaine execution
                //-------------------------------------------
                if (this.NoTache != "")
                {
                    // A task without a number was never saved, so it has no row to update and
                    // skips this block.
                    try
                    {
                        Fields Champs = new Fields();

                        // Both saved dates use bg, the start time, not the finish time.
                        LastExecution = bg;
                        Champs.Add(new Field("lastexecution", StringSQL.FormatSQLUDateTime(LastExecution)));
                        // lastexecution_we moves forward only when the task returned no error, so
                        // it keeps the last successful start.
                        if (OutArgs.IsError == false)
                        {
                            // si il n'y a pas d'erreur on met à jour la date de dernière reussite
                            LastExecutionWithoutError = bg;
                            Champs.Add(new Field("lastexecution_we", StringSQL.FormatSQLUDateTime(LastExecutionWithoutError)));
                        }

                        // on recupere la prochaine date d'execution
                        DateTime nextrun = this.GetNextExecution(DateTime.Now);
                        // nextexecution is written to the row, while the cached NextExecution is
                        // recomputed in the finally below.
                        Champs.Add(new Field("nextexecution", StringSQL.FormatSQLUDateTime(nextrun)));

                        // execution de la ligne de journal
                        Instruction[] instrs = new Instruction[1];
                        Instruction inst = null;

                        // A real next run updates the row. The year-2000 marker means no future
                        // run: a DeleteAfterExecution task then deletes its row, and any other
                        // task still gets the update, marker included.
                        if (nextrun.Year > 2000)
                        {
                            inst = new InstructionUpdate("crontab", Champs, this.NoTache);
                            inst.Erreur = false;
                            // pas au dialogue pour une update du crontab
                            inst.DNRAM = true;
                        }
                        else if ((Flags & CronTabOptions.DeleteAfterExecution) != 0)
                        {
                            inst = new InstructionDelete("crontab", NoTache);
                            inst.Erreur = false;
                        }
                        else
                        {                          
                            inst = new InstructionUpdate("crontab", Champs, this.NoTache);
                            inst.Erreur = false;
                            // pas au dialogue pour une update du crontab
                            inst.DNRAM = true;                   
                        }

                        instrs[0] = inst;

                        Operation Op = new Operation();
                        Op.Instructions.AddRange(instrs);
                        // The instruction is applied on the local side only.
                        Op.TraitementOperation(ctx,null, RepGestionBase.Replication.RepJob.OperationWay.WayLocal);
                    }
                    catch(Exception e)
                    {
                        // A failed save marks even a successful run as failed and replaces its
                        // message, so that is what the report and return value carry.
                        OutArgs.IsError = true;
                        OutArgs.Message = LoadPack.Translate("Erreur à la sauvegarde de la prochaine éxécution de la tâche !") + "\n\n" + e.ToString();

                        ctx.Logs.Error(e, "Erreur à la sauvegarde de la prochaine éxécution de la tâche !");
                    }
                }

                // For tasks using the modern log, the log's errors or warnings also set the error
                // flag; one set by the code above stays.
                if (this.ModernLog && Log != null)
                {
                    // For example, a run that threw nothing but logged a warning is reported as
                    // failed.
                    OutArgs.IsError = OutArgs.IsError || Log.HasErrors || Log.HasWarning;
                }

                // An empty or null SendReportTo means no report at all.
                if (SendReportTo != null && SendReportTo != "")
                {
                    // Every run is mailed unless SendOnlyWhenError is set, in which case only
                    // failed runs are.
                    if ((Flags & CronTabOptions.SendOnlyWhenError) == 0 || OutArgs.IsError)
                    {
                        //--
                        //-- Envois du résultat s'il faut
                        //--
                        StringBuilder message = new StringBuilder();

                        // The report body is HTML built line by line, using paragraph classes for
                        // the greeting, notes and signature.
                        message.AppendLine("<p class=\"salutations\">");
                        message.AppendLine(LoadPack.Translate("Bonjour,"));
                        message.AppendLine("</p>");

                        message.AppendLine("<p>");
                        message.AppendLine(LoadPack.Translate("Vous recevez ce message pour vous prévenir que conformément à votre demande,"));
                        message.AppendLine(LoadPack.StringFormat("la tâche «{0}» a été exécutée sur {1}. ", Libelle, ServiceName));

                        message.AppendLine("</p>");

                        if (OutArgs.Message != "")
                        {
                            message.AppendLine("<p>");
                            // j'ajoute le resultats du post
                            if (OutArgs.IsError)
                            {
                                message.AppendLine(LoadPack.Translate("La tâche a renvoyé les erreurs suivantes :"));
                            }
                            else
                            {
                                message.AppendLine(LoadPack.Translate("La tâche a renvoyé les informations suivantes :"));
                            }
                            message.AppendLine("</p>");
                            message.AppendLine("<code>");
                            // Newlines become HTML line breaks so multi-line messages and stack
                            // traces keep their layout.
                            message.AppendLine(OutArgs.Message.Replace("\n","<br/>"));
                            message.AppendLine("</code>");
                        }
                        else
                        {
                            message.AppendLine("<p>");
                            message.AppendLine(LoadPack.Translate("La tâche n'a pas renvoyé d'information, ce qui signifie le plus souvent qu'elle s'est terminée sans erreur."));
                            message.AppendLine("</p>");
                        }

                        if (this.ModernLog && Log != null)
                        {
                            // The log link is added when the entry count exceeds LogSendTrigger,
                            // which is 0 by default so any entry qualifies, or when the log has
                            // errors.
                            if (Log.NbEntries > this.LogSendTrigger || Log.HasErrors)
                            {
                                message.AppendLine("<p>");
                                message.Append(LoadPack.Translate("Un journal d'activité est disponible pour cette tâche, "));
                                message.AppendLine(TemplateObjet.API.SUlogInfo.GetLien(Log));
                                message.AppendLine("</p>");
                            }
                        }

                        message.AppendLine("");
                        // Recomputed from the current time for the mail. It is not the value saved
                        // above.
                        DateTime nextrun = this.GetNextExecution(DateTime.Now);
                        // With no next run, both the schedule note and the duration note are left
                        // out.
                        if (nextrun.Year > 2000)
                        {
                            message.AppendLine("<p class=\"notes\">");
                            message.AppendLine(LoadPack.StringFormat("Pour information, cette tâche a été planifiée pour s'exécuter de nouveau le {0} à {1}, heure locale du service.",
                                                                   nextrun.ToLongDateString(), nextrun.ToShortTimeString()));
                            message.AppendLine("</p>");

                            message.AppendLine("<p class=\"notes\">");
                            // en is set right after the task and before the save, so the duration
                            // covers only the task itself.
                            message.AppendLine(LoadPack.StringFormat("La tâche a été effectuée en {0}.", LoadPack.FormatDuration(en - bg)));
                            message.AppendLine("</p>");
                        }
                        message.AppendLine("");
                        message.AppendLine("<div class=\"sign\"><p class=\"name\">");
                        message.AppendLine(LoadPack.Translate("Le planificateur de tâches."));
                        message.AppendLine("</p>");

                        IMail.UMessage amessage = new IMail.UMessage();
                        // The same recipient string tested above is handed to the message as a
                        // whole.
                        amessage.AddRecipients(SendReportTo);
                        amessage.BigBody = message.ToString();
                        amessage.Subject = LoadPack.StringFormat("Tâche «{0}» finie !", Libelle);

                        if (OutArgs.IsError)
                        {
                            // SmallBody is a short plain-text version of the outcome, kept apart
                            // from the HTML body.
                            amessage.SmallBody = string.Format("Bjr, la tâche automatisée '{0}' ne s'est pas exécutée correctement et a renvoyé des erreurs !", Libelle);
                        }
                        else
                        {
                            amessage.SmallBody = string.Format("Bjr, la tâche automatisée '{0}' s'est correctemente exécutée, sans erreur.", Libelle);
                        }

                        // The short text mentions the next run only when there is one.
                        if (nextrun.Year > 2000)
                        {
                            amessage.SmallBody += " " + string.Format("La prochaine éxécution sera le {0} à {1}.",
                                                                      nextrun.ToShortDateString(), nextrun.ToShortTimeString());
                        }

                        // on ajoute les pieces jointes
                        if (OutArgs.Attachments != null)
                        {
                            // Attachments come only from what the derived Run put in OutArgs.
                            foreach (UMessageAttachment attach in OutArgs.Attachments)
                            {
                                amessage.AddAttachment(attach);
                            }
                        }

                        // on l'envoi
                        amessage.Send(ctx);
                    }
                }
            }
            finally
            {
                //--
                // on tente de redefinir la date de prochaine execution, car l'execution a pris certainement un temps non nil ... qui
                // pourrait avoir fait passe outre à la prochaine date d'execution
                //--
                DateTime now = System.DateTime.Now;
                // Recomputed from the minute after now, so a run that overran its slot gets the
                // following one. At 06:00:30 the argument is 06:01 and the search starts at 06:02.
                this.NextExecution = GetNextExecution(new DateTime(now.Year,now.Month,now.Day,now.Hour,now.Minute,0).AddMinutes(1));
            }

            // The same text the report uses. For a refusal or a crash, this is the full exception
            // string.
            return OutArgs.Message;
        }

        /// <summary>
        /// Each task type overrides this. The base does nothing, so a plain CronTache run only
        /// records its execution.
        /// </summary>
        protected virtual void Run(ContexteReplicateur ctx,CronTacheRunOutArgs OutArgs)
        {
        }

        /// <summary>
        /// Peut on executer cette tache… la réponse par défaut est oui dans le cas général, sauf à voir avec les flags cron
        /// </summary>
        /// <returns></returns>
        protected virtual bool CanExecute(ContexteReplicateur ctx)
        {
            // pas d'entry on accepte
            if (this.PluginInfos == null)
            {
                return true;
            }
        
            // on controle les droits et la licences dans les taches cron
            if (!(this.PluginInfos.Control(ctx.Daemon.Licence, ctx.Rights)))
            {
                // Reading PluginInfos above throws when no plugin entry is set or none is found.
                // In the public Run, that exception becomes an error result.
                return false;
            }

            return true;
        }

        /// <summary>
        ///     Creation d'une opération de Save qui va insérer ou remplacer les lignes dans la base de données générale
        /// </summary>
        /// <returns></returns>
        public RepGestionBase.Replication.Instruction InstructionSave()
        {
            // The label is stored lower-cased, args goes in as an XML reference field, and both
            // execution dates are computed from now. Saving therefore also stamps now as the last
            // execution.
            RepGestionBase.Replication.Field[] fields =
           {
                new Field("no_profil",NoProfil),
                new Field("no_rep_replicateur",NoReplicateur),
                new Field("libelle",Libelle.ToLower()),
                new Field("minutes",PutBloc(_Minutes)),
                new Field("heures",PutBloc(_Heures)),
                new Field("jom",PutBloc(_Jours)),
                new Field("mois",PutBloc(_Mois)),
                new Field("annee",PutBloc(_Annee)),
                new Field("jos",PutBloc(_JdS)),
                new Field("operation",_PluginEntryName),
                new RepGestionBase.Replication.RefXMLField("args",Config),
                new Field("options",Convert.ToString((int) Flags)),
                new Field("send_report_to",SendReportTo),
                new Field("nextexecution",StringSQL.FormatSQLUDateTime(this.GetNextExecution(DateTime.Now))),
                new Field("lastexecution",StringSQL.FormatSQLUDateTime(DateTime.Now))
            };

            // An empty NoTache means the task has no row yet, so an insert is produced.
            if (this.NoTache != "")
            {
                return new InstructionUpdate("crontab", fields, NoTache);
            }
            else
            {
                return new InstructionInsert("crontab", fields);
            }
        }

        /// <summary>
        ///     Creation d'une instruction de suppression
        /// </summary>
        /// <param name="Quarantaine"></param>
        /// <returns></returns>
        public RepGestionBase.Replication.Instruction InstructionDelete(string Quarantaine)
        {
            // Forwards to the static overload, using this task's number.
            return CronTache.InstructionDelete(this.NoTache, Quarantaine);
        }

        /// <summary>
        ///     Creation d'une instruction de suppression
        /// </summary>
        /// <returns></returns>
        public RepGestionBase.Replication.Instruction InstructionDelete()
        {
            // This overload uses Interdit unconditionally.
            return new RepGestionBase.Replication.InstructionQuarantaine("crontab", this.NoTache, TypeQuarantaine.Interdit);
        }

        /// <summary>
        /// Suppression par si l'on veut la mise en quarantaine 
        /// </summary>
        /// <param name="numero"></param>
        /// <param name="Quarantaine"></param>
        /// <returns></returns>
        public static RepGestionBase.Replication.Instruction InstructionDelete(string numero, string Quarantaine)
        {
            // Any value other than "0" gives Autorise, including null and the empty string.
            TypeQuarantaine qr = TypeQuarantaine.Interdit;
            if (Quarantaine != "0")
            {
                qr = TypeQuarantaine.Autorise;
            }
            return new RepGestionBase.Replication.InstructionQuarantaine("crontab", numero, qr);
        }

        /// <summary>
        ///     Configuration des taches de type tableau de valeurs de recherches
        /// </summary>
        
        private string _Config = "";

        // Objet du tableau

        /// <summary>
        ///     Libelle
        /// </summary>
        public string Libelle = "";

        /// <summary>
        ///     No du replicateur qui exploite cette tache
        /// </summary>
        public string NoReplicateur;

        /// <summary>
        ///     No du profil associé
        /// </summary>
        public string NoProfil = "";

        /// <summary>
        ///     No de tache repertoriee dans les annuaires
        /// </summary>
        public string NoTache = "";

        /// <summary>
        /// Passed to UMessage.AddRecipients as a single string. Empty or null turns the report off.
        /// </summary>
        public string SendReportTo = "";
        /// <summary>
        /// New tasks report to the local display and mail only on errors unless these flags are
        /// changed.
        /// </summary>
        public CronTabOptions Flags = (CronTabOptions.OSDInform | CronTabOptions.SendOnlyWhenError);

        /// <summary>
        ///     Var cache la derniere date d'execution
        /// </summary>
        public DateTime LastExecution;
        /// <summary>
        /// Updated only when a run ends without error. It is saved as lastexecution_we.
        /// </summary>
        public DateTime LastExecutionWithoutError;

        /// <summary>
        ///     Cache la prochaine date d'execution
        /// </summary>
        public DateTime NextExecution;

        /// <summary>
        ///     cache la configuration minute
        /// </summary>
        private int[] _Minutes;
        /// <summary>
        /// Each array holds the allowed values for one field, and null stands for "*". Hours run 0
        /// to 23, days 1 to 31, months 1 to 12, years are not bounded, and weekdays run 0 to 6 from
        /// Sunday.
        /// </summary>
        private int[] _Heures;
        private int[] _Jours;
        private int[] _Mois;
        private int[] _Annee;
        private int[] _JdS;

        
        // infos
        private string _PluginEntryName;

        //plugin
        private PluginCronTache _PluginInfos;
        // --- Propriétés calculée ---
        public PluginCronTache PluginInfos
        {
            // The lookup runs once and its result is cached until PluginEntryName is set again. It
            // throws and caches nothing when the name is empty or not found.
            get
            {
                if(_PluginInfos==null)
                {
                    if (_PluginEntryName == null || _PluginEntryName == "")
                    {
                        throw new ArgumentException(LoadPack.StringFormat("Aucun plugin indiqué pour la tâche «{0}» !", this.Libelle));
                    }
                    
                    _PluginInfos = PluginManager.DefaultManager.SearchCronTaskByEntryName(_PluginEntryName);
                
                    if (_PluginInfos == null)
                    {
                        throw new ArgumentException(LoadPack.StringFormat("Le plugin «{0}» pour la tâche CRON souhaitée est introuvable !", this._PluginEntryName));
                    }
                }
                
                return _PluginInfos;
            }
        }

        public bool InLate
        {
            get
            {
                // With NextExecution at 06:00, a time of 07:30 gives 1.5 hours and counts as late,
                // while exactly one hour does not. 04:30 is also late because the difference is
                // absolute.
                double diff = Math.Abs((System.DateTime.Now - this.NextExecution).TotalHours);

                return diff > 1;
            }
        }

        public string PluginEntryName
        {
            set
            {
                // Setting a name, even the same one, forces the next PluginInfos read to look the
                // plugin up again.
                _PluginEntryName = value;
   
                // on purge le plugin puisqu'il a changé
                _PluginInfos = null;
            }
            get
            {
                return _PluginEntryName;
            }
        }

        /// <summary>
        ///     Get les minutes
        /// </summary>
        public int[] Minutes
        {
            get { return _Minutes; }
        }

        /// <summary>
        ///     Get les heures
        /// </summary>
        public int[] Heures
        {
            get { return _Heures; }
        }

        /// <summary>
        ///     Get les jours
        /// </summary>
        public int[] Jours
        {
            get { return _Jours; }
        }

        /// <summary>
        ///     Get les jours de la semaine
        /// </summary>
        public int[] JdS
        {
            get { return _JdS; }
        }

        /// <summary>
        ///     Get les mois
        /// </summary>
        public int[] Mois
        {
            get { return _Mois; }
        }

        /// <summary>
        ///     Get les années
        /// </summary>
        public int[] Annee
        {
            get { return _Annee; }
        }

        /// <summary>
        ///     Configuration de la tache
        /// </summary>
        /// <returns></returns>
        public virtual string Config
        {
            // The base keeps the raw args text. InstructionSave stores it, and
            // LoadCronFromDataReader fills it from the args column.
            get
            {
                return _Config;
            }
            set
            {
                _Config = value;
            }
        }

        public virtual string LogName
        {
            // By default the log opened in Run is named after the plugin entry.
            get
            {
                return this.PluginEntryName;
            }
        }

        public virtual bool ModernLog
        {
            // False by default, so log errors and warnings do not set IsError and no log link is
            // mailed unless a task overrides this.
            get
            {
                return false;
            }
        }

        public virtual int LogSendTrigger
        {
            // Entry count the log must exceed before its link is mailed. 0 means any entry.
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// The sender is this CronTache, not the FtpClient that reported the progress.
        /// </summary>
        public delegate void UploadProgressEventHandler(CronTache Tache, CronTache.UploadProgressEventArgs Args);

        /// <summary>
        /// Carries the remote name and the scaled percent computed in _SendFTP.
        /// </summary>
        public class UploadProgressEventArgs
        {
            public int PercentProgress;
            public string RemoteFileName = "";

            public UploadProgressEventArgs(string RemoteFile, int Progress)
            {
                PercentProgress = Progress;
                RemoteFileName = RemoteFile;
            }
        }

    }
}
