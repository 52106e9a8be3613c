namespace ManagedReports.Elements
{
    /// <summary>
    /// An element of a report resolved from the library by UID, or given by the report itself
    /// (custom), with the lookup query chosen for it.
    /// </summary>
    public class ComputedField
    {
        public ComputedField(EMElementLibrary library, string uid, string libUid, EMSQLElement custom)
        {
            EMSQLElement element = custom;
            if (element == null && uid != null)
                library.Elements.TryGetValue(uid, out element);
            Element = element;
            EMLibQuery libQuery = null;
            if (libUid != null)
                library.LibQueries.TryGetValue(libUid, out libQuery);
            LibQuerySelected = libQuery;
        }

        /// <summary>
        /// Whether the element was found.
        /// </summary>
        public bool IsValid => Element != null;

        public EMSQLElement Element { get; }

        /// <summary>
        /// The lookup query chosen, null when none is.
        /// </summary>
        public EMLibQuery LibQuerySelected { get; }
    }
}
