namespace LoadResources
{
    /// <summary>
    /// Texts shown to users. No catalogue ships, so a text is its own translation.
    /// </summary>
    public static class LoadPack
    {
        public static string Translate(string text)
        {
            return text;
        }

        /// <summary>
        /// Formats the translated text; without arguments the text is kept as is, so braces in it
        /// stay.
        /// </summary>
        public static string StringFormat(string format, params object[] args)
        {
            if (args == null || args.Length == 0)
                return Translate(format);
            return string.Format(Translate(format), args);
        }
    }
}
