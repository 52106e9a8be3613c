/*
 * Handles the scheduled-task commands and returns -1 for any other. Tasks are saved by sending
 * their save instruction to the replicator at Asap priority, and a launch is a query sent to the
 * service's query port on this machine. Sending result files and the SOAP import both run inside a
 * service context that Service builds and the command disposes. ImportCommandes is the import task
 * that the soap command runs, with its settings held as XML in the task's Config.
 */
using System;
using System.IO;
using System.Linq;
using logger;
using NetworkLayer.Utilitaires;
using norroZo.Utilitaire;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Utilitaire.TacheCron;
using TemplateObjet;

namespace Examples
{
    /// <summary>
    /// The scheduled tasks of 001: saving tasks and their next runs, launching one through the
    /// service's query, sending a task's result files, importing SOAP requests received by mail.
    /// </summary>
    public static class Example001Taches
    {
        internal const string Usage = @"
  taches-systeme <no_profil> <adresse des rapports>
  tache <plugin|type> ""<min heure jour mois année jour-semaine>"" <libellé> <no_profil> [adresse des rapports]
  tache-lancer <plugin> <type> <libellé> <no_profil> [adresse des rapports]
  fichiers <no_profil> <url> <destinataires> [--zip] <fichier>...
  soap <pop3://utilisateur:mot-de-passe@hôte:port/>";

        /// <summary>
        /// Runs the command when it is one of these; -1 otherwise.
        /// </summary>
        public static int Run(ContexteMetier ctx, string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "taches-systeme" when args.Length == 3:
                    // Creates the service's own tasks for the profile, with the report address.
                    ctx.SendToReplicateur(CronTache.CreateCronTaskForNewRep(args[1], args[2], true), RepPriorities.Asap, JobTypes.Object);
                    Console.WriteLine("tâches du service enregistrées");
                    return 0;
                case "tache" when args.Length >= 5:
                    // The operation is a plugin and a type joined by "|", as the soap command
                    // builds it.
                    var tache = CronTache.CreateFromOperation(args[1]);
                    tache.SetDateString(args[2]);
                    tache.Libelle = args[3];
                    tache.NoProfil = args[4];
                    tache.SendReportTo = args.Length > 5 ? args[5] : "";
                    ctx.SendToReplicateur(tache.InstructionSave(), RepPriorities.Asap, JobTypes.Object);
                    Console.WriteLine("tâche «{0}» enregistrée : {1}", tache.Libelle, tache.GetDateString());
                    var suivante = DateTime.Now;
                    // Lists up to five runs, each computed from the one before; a year of 2000 or
                    // less is taken as no next run and ends the list.
                    for (int i = 0; i < 5 && (suivante = tache.GetNextExecution(suivante)).Year > 2000; i++)
                        Console.WriteLine("  prochaine exécution : {0:dddd yyyy-MM-dd HH:mm}", suivante);
                    // Computed again from now, so the message shows only when not even one run was
                    // found.
                    if (tache.GetNextExecution(DateTime.Now).Year <= 2000)
                        Console.WriteLine("  aucune prochaine exécution");
                    return 0;
                case "tache-lancer" when args.Length >= 5:
                    // The launch carries the label, plugin, type, the SendOnlyWhenError option and
                    // the report address, which is empty when not given.
                    var lancement = new CronTacheLaunchArgs(args[3], args[1], args[2], CronTabOptions.SendOnlyWhenError, "", args.Length > 5 ? args[5] : "");
                    var requete = lancement.GetQuery();
                    requete.NoProfil = args[4];
                    Console.WriteLine(requete.Send("127.0.0.1", ctx.Config.QueryPort));
                    return 0;
                case "fichiers" when args.Length >= 5:
                    // A task's results are temporary files of its own folder, sent under their final
                    // names.
                    var dossier = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "resultats-" + Guid.NewGuid().ToString("N"))).FullName;
                    // Every argument from the fifth on except --zip is a file.
                    var fichiers = args.Skip(4).Where(a => a != "--zip").ToArray();
                    // Each file is copied under a fresh GUID name ending in .tmp, in a new temp
                    // folder; the original names are passed in the same order, so index i pairs a
                    // copy with its name.
                    var resultats = fichiers.Select(f => Path.Combine(dossier, Guid.NewGuid().ToString("N") + ".tmp")).ToArray();
                    for (int i = 0; i < fichiers.Length; i++)
                        File.Copy(fichiers[i], resultats[i], true);
                    using (var service = Service(ctx, args[1]))
                        new CronTache().SendFiles(service, VNWURL.FromString(args[2]), args[3], "", args[3], "Résultats", "<p>Les résultats de la tâche.</p>", resultats, fichiers.Select(Path.GetFileName).ToArray(), true, args.Contains("--zip"));
                    Console.WriteLine("{0} fichiers envoyés sur {1}", fichiers.Length, VNWURL.FromString(args[2]).ToSecureString());
                    return 0;
                case "soap" when args.Length == 2:
                    // The import runs as any task of a plugin, behind the licence check.
                    var import = CronTache.CreateFromOperation("Examples|" + typeof(ImportCommandes).FullName);
                    import.Libelle = "Import des commandes";
                    import.Config = new ImportCommandes.Reglages() { Adresse = args[1] }.ToXml();
                    using (var service = Service(ctx))
                        Console.WriteLine(import.Run(service, "Examples"));
                    return 0;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// A context of the service, as the tasks run in, for the profile.
        /// </summary>
        private static DisposableContexteReplicateur Service(ContexteMetier ctx, string noProfil = null)
        {
            // The daemon logs to the console, and the context's progress reports through the
            // daemon's logs; the caller disposes the context.
            var daemon = new ReplicationDaemon(ctx.Config, new ULog(Console.Out));
            return DisposableContexteReplicateur.Init(new ProgressTraitment(daemon.Logs), daemon, noProfil);
        }

        /// <summary>
        /// The caller's import task: each mail carries an order as a SOAP envelope; a mail
        /// without an envelope is refused.
        /// </summary>
        public class ImportCommandes : CronTacheImportSOAP<ImportCommandes.Reglages>
        {
            /// <summary>
            /// Serialized as XML into the task's Config.
            /// </summary>
            public class Reglages : SerializableXml<Reglages>
            {
                public string Adresse = "";
            }

            protected override VNWURL GetImportConfiguration()
            {
                // The mailbox to import from is parsed from the configured address.
                return VNWURL.FromString(_Configuration.Adresse);
            }

            protected override void ProcessSOAP(ContexteReplicateur ctx, SOAPEnvironment SOAP_Env)
            {
                // A plain substring test, case-sensitive; a refusal throws SOAPException naming
                // the mail's subject.
                if (!SOAP_Env.SOAPMessage.Contains("Envelope"))
                    throw new SOAPException(string.Format("Message «{0}» refusé : pas d'enveloppe SOAP", SOAP_Env.MessageSubject));
                // Prints the sender and the trimmed SOAP text.
                Console.WriteLine("reçu de {0} <{1}> : «{2}»", SOAP_Env.ContactName, SOAP_Env.ContactEmail, SOAP_Env.SOAPMessage.Trim());
            }
        }
    }
}
