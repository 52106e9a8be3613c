using LoadResources;
using RepGestionBase;
using RepGestionBase.Utilitaire.IMessage;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Net;
using TemplateObjet;

namespace norroZo.IMail
{
    /// <summary>
    /// Sends the short body to each phone number named sms:&lt;number&gt;, posted to the SMS
    /// gateway of the service's settings as the form fields "to" and "text".
    /// </summary>
    public class UMessageSMS : UMessageProcessor
    {
        #region implementing UMessageProcessor
        public override string ID { get { return "sms"; } }
        public override RepGestionBase.Utilitaire.IMessage.UMessageHandler.Supports Supporting { get { return UMessageHandler.Supports.Mail; } }

        public override string SchemeName
        {
            get
            {
                return LoadResources.LoadPack.Translate("SMS");
            }
        }

        public override bool Match(string recipient)
        {
            return recipient.StartsWith("sms:");
        }

        public override void Process(ProgressTraitment workingTraitment, IDbConnection SqlConnection, ReplicationDaemon parentDaemon, UMessage msg, IEnumerable<string> recipients, List<UMessage.Bouncing> bouncingList)
        {
            foreach (string recipient in recipients)
            {
                string numero = recipient.Substring(4).TrimStart('/').Trim();
                try
                {
                    if (parentDaemon.Config.SmsGateway == "")
                        throw new Exception(LoadPack.Translate("Passerelle SMS non renseignée, vous pouvez la paramétrer dans les options du service de réplication !"));

                    using (workingTraitment.Logs.DoAndLog("Envoi SMS à {0} pour {1}", numero, msg.SenderName))
                    using (WebClient client = new WebClient())
                        client.UploadValues(parentDaemon.Config.SmsGateway, new NameValueCollection() { { "to", numero }, { "text", msg.SmallBody } });
                }
                catch (WebException e)
                {
                    // The gateway refusing the SMS itself (a 4xx answer, e.g. a wrong number) will
                    // not change on a retry; a gateway out of reach or failing may.
                    HttpWebResponse response = e.Response as HttpWebResponse;
                    bouncingList.Add(new UMessage.Bouncing(e, recipient, response == null || (int)response.StatusCode >= 500));
                }
                catch (Exception e)
                {
                    bouncingList.Add(new UMessage.Bouncing(e, recipient, true));
                }
            }
        }

        #endregion
    }
}
