namespace ManagedReports.Elements
{
    /// <summary>
    /// A lookup ("lib") query of an element: SELECT &lt;key&gt;, &lt;order or ''&gt;, &lt;label&gt; FROM ...
    /// </summary>
    public class EMLibQuery
    {
        public EMLibQuery(string uid, string sqlQuery)
        {
            UID = uid;
            SQLQuery = sqlQuery;
        }

        public string UID { get; }

        public string SQLQuery { get; }
    }
}
