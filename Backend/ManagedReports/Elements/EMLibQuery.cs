namespace ManagedReports.Elements
{
    /// <summary>
    /// A lookup ("lib") query of an element: SELECT &lt;key&gt;, &lt;order or ''&gt;, &lt;label&gt; FROM ...
    /// </summary>
    public class EMLibQuery
    {
        public string SQLQuery { get; set; }
    }
}
