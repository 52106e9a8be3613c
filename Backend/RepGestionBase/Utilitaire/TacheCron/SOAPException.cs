using System;

namespace RepGestionBase.Utilitaire.TacheCron
{
    /// <summary>
    /// A SOAP request refused for what it says, reported as its message.
    /// </summary>
    public class SOAPException : Exception
    {
        public SOAPException(string message)
            : base(message)
        {
        }
    }
}
