using System;

namespace LoadResources
{
    /// <summary>
    /// Application error whose message is a translated text.
    /// </summary>
    public class LException : Exception
    {
        public LException(string message)
            : base(LoadPack.Translate(message))
        {
        }

        public LException(string format, params object[] args)
            : base(LoadPack.StringFormat(format, args))
        {
        }
    }
}
