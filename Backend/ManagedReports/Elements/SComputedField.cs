namespace ManagedReports.Elements
{
    /// <summary>
    /// An element a report is sorted by, and the direction.
    /// </summary>
    public class SComputedField : ComputedField
    {
        public SComputedField(EMElementLibrary library, string uid, string libUid, EMSQLElement custom, bool ascending)
            : base(library, uid, libUid, custom)
        {
            Ascending = ascending;
        }

        public bool Ascending { get; }
    }
}
