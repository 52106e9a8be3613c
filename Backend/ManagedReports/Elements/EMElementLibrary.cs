using System.Collections.Generic;

namespace ManagedReports.Elements
{
    /// <summary>
    /// The elements reports are made of, and their lookup queries, by UID.
    /// </summary>
    public class EMElementLibrary
    {
        public Dictionary<string, EMSQLElement> Elements { get; } = new Dictionary<string, EMSQLElement>();

        public Dictionary<string, EMLibQuery> LibQueries { get; } = new Dictionary<string, EMLibQuery>();
    }
}
