/*
 * Imports messages from a POP3 mailbox and hands each one to a subclass for processing. Run builds
 * one SOAPEnvironment from the connection, the output arguments and the subclass's import
 * configuration. For each listed mail it retrieves it, splits the From header into contact name
 * and email, records the subject, stores the body through DecapsulateSOAPRequest and calls
 * ProcessSOAP. The same environment is reused for every mail, and a failing mail adds its error to
 * OutArgs without stopping the loop.
 */
using System;
using RepGestionBase;
using TemplateObjet;
using RepGestionBase.Utilitaire.TacheCron;
using LoadResources;
using NetworkLayer.Utilitaires;
using NetworkLayer.Utilitaires.MailClients;
using System.Text.RegularExpressions;

namespace norroZo.Utilitaire
{
    public abstract class CronTacheImportSOAP<TypeConf> : CronTacheWithArgs<TypeConf>
        where TypeConf : TemplateObjet.SerializableXml<TypeConf>, new()
    {
        /// <summary>
        /// Per-run state passed to ProcessSOAP: the connection, output arguments and configuration
        /// are fixed at construction, while the contact, subject and message fields are overwritten
        /// for each mail.
        /// </summary>
        protected class SOAPEnvironment
        {
            public readonly System.Data.IDbConnection SqlConnection;
            public readonly CronTacheRunOutArgs OutArgs;
            public readonly VNWURL ImportConfig;
            public string ContactName = "";
            public string ContactEmail = "";
            public string MessageSubject = "";
            public string SOAPMessage = "";

            internal SOAPEnvironment(System.Data.IDbConnection SqlConnection, CronTacheRunOutArgs OutArgs, VNWURL ImportArgs)
            {
                this.SqlConnection = SqlConnection;
                this.OutArgs = OutArgs;
                this.ImportConfig = ImportArgs;
            }
        }

        protected abstract VNWURL GetImportConfiguration();

        protected abstract void ProcessSOAP(ContexteReplicateur ctx, SOAPEnvironment SOAP_Env);

        /// <summary>
        /// Receives any exception raised while reading headers or decapsulating the body, before it
        /// is rethrown; the default does nothing.
        /// </summary>
        protected virtual void OnDecapsulateSOAPError(Exception ex) { }
        
        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            SOAPEnvironment SOAP_Env = new SOAPEnvironment(ctx.SqlConnection, OutArgs, GetImportConfiguration());

            // Reset here because the mail loop only appends to the message and only ever sets the
            // flag to true.
            OutArgs.IsError = false;
            OutArgs.Message = "";

            // Lowercasing makes the check case-insensitive, so "POP3" and "Pop3" are both
            // accepted.
            if (SOAP_Env.ImportConfig.Protocol.ToLower() == "pop3")
            {
                IMailClient mailClient = new Pop3MailClient();

                mailClient.Connect(ctx.ProgressTraitment, SOAP_Env.ImportConfig);

                try
                {
                    foreach (var submail in mailClient.ListMails(ctx.ProgressTraitment))
                    {
                        Match m;
                        String From;

                        try
                        {
                            mailClient.RetrieveMail(ctx.ProgressTraitment, submail);

                            try
                            {
                                From = submail.GetHeaderValue("From", "");
                                // A quoted name followed by an address in angle brackets fills
                                // group 1 with the name and group 2 with the address; anything
                                // else, such as a bare address, fails to match and is used as both
                                // name and email.
                                m = new Regex("^\"(.*)\" <(.*)>$").Match(From);

                                if (m.Success && m.Groups.Count > 2 && m.Groups[1].Success && m.Groups[2].Success)
                                {
                                    SOAP_Env.ContactName = m.Groups[1].Value;
                                    SOAP_Env.ContactEmail = m.Groups[2].Value;
                                }
                                else
                                {
                                    SOAP_Env.ContactEmail = From;
                                    SOAP_Env.ContactName = SOAP_Env.ContactEmail;
                                }

                                SOAP_Env.MessageSubject = submail.GetHeaderValue("Subject", "");

                                SOAP_Env.OutArgs.Message += LoadPack.StringFormat("Traitement du message «{0}»", SOAP_Env.MessageSubject) + "\n---\n";

                                DecapsulateSOAPRequest(SOAP_Env, submail.MessageBody);
                            
                            }
                            catch (Exception ex)
                            {
                                OnDecapsulateSOAPError(ex);
                                // Rethrowing sends the error to the outer handlers, so ProcessSOAP
                                // and Delete are skipped for this mail.
                                throw;
                            }
                            
                            ProcessSOAP(ctx, SOAP_Env);

                            // Reached only when ProcessSOAP returns without throwing, so a failed
                            // mail stays in the mailbox.
                            mailClient.Delete(ctx.ProgressTraitment, submail);                            
                        }
                        catch (SOAPException ex)
                        {
                            // SOAPException text is appended unchanged, while other exceptions are
                            // formatted through the task logs; both mark the run as failed.
                            OutArgs.Message += ex.Message + "\n\n";
                            OutArgs.IsError = true;
                        }
                        catch (Exception ex)
                        {
                            OutArgs.Message += ctx.ProgressTraitment.Logs.FormatException(ex, "Importation SOAP Site Internet") + "\n\n";
                            OutArgs.IsError = true;
                        }
                    }
                }
                finally
                {
                    mailClient.Disconnect(ctx.ProgressTraitment);
                }
            }
            else
            {
                throw new NotSupportedException(LoadPack.Translate("L'importation SOAP n'est supportée que sur le protocol POP3"));
            }
        }

        /// <summary>
        /// Keeps the whole mail body as the SOAP message; an override can extract the payload
        /// instead.
        /// </summary>
        protected virtual void DecapsulateSOAPRequest(SOAPEnvironment soap_env, String Body)
        {
            soap_env.SOAPMessage = Body;
        }
    }
}
