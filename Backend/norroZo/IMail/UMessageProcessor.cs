/*
 * Declares the base for message handlers: Process delivers msg to the recipients it is given and
 * appends each failure to bouncingList, and the handlers above record UMessagePermanentException
 * with false.
 */
using RepGestionBase.Utilitaire.IMessage;
using System;
using System.Collections.Generic;
using RepGestionBase;
using TemplateObjet;
using System.Data;
using NetworkLayer.Utilitaires;
using LoadResources;

namespace norroZo.IMail
{
    public class UMessagePermanentException : Exception
    {
        public UMessagePermanentException(string msg) : base(msg) { }
    }

    public abstract class UMessageProcessor : UMessageHandler
    {
        public abstract void Process(ProgressTraitment workingTraitment, IDbConnection SqlConnection, ReplicationDaemon parentDaemon, UMessage msg, IEnumerable<string> recipients, List<UMessage.Bouncing> bouncingList);
    }
}
