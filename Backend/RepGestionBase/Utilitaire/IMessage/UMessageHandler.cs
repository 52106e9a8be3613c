using System;

namespace RepGestionBase.Utilitaire.IMessage
{
    /// <summary>
    /// A channel messages are delivered through (a scheme): its key, its name, what it can carry
    /// and the recipients it serves.
    /// </summary>
    public abstract class UMessageHandler
    {
        [Flags]
        public enum Supports
        {
            MailAddress = 0x1,
            Mail = 0x2,
            ReadFiles = 0x4,
            WriteFiles = 0x8,
            WriteDownwardFile = 0x10
        }

        public abstract string ID { get; }

        public abstract Supports Supporting { get; }

        public abstract string SchemeName { get; }

        public abstract bool Match(string recipient);
    }
}
