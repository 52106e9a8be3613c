using logger;

namespace TemplateObjet.API
{
    public static class SUlogInfo
    {
        /// <summary>
        /// A link to the file the log is kept in; its text alone for a log kept in memory.
        /// </summary>
        public static string GetLien(ULog log)
        {
            return log.Path == null ? LoadResources.LoadPack.Translate("journal non conservé") : string.Format("<a href=\"file://{0}\">{1}</a>", log.Path, System.IO.Path.GetFileName(log.Path));
        }
    }
}
