namespace RepCommon
{
    /// <summary>
    /// State of a row's quarantaine column; 0 is a live row.
    /// </summary>
    public enum TypeQuarantaine
    {
        Normal = 0
    }
}
