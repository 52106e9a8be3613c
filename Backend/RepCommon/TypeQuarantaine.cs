namespace RepCommon
{
    /// <summary>
    /// State of a row's quarantaine column (Normal, 0, is a live row); and whether a deletion may
    /// only put the row in quarantine (Autorise) or removes it (Interdit).
    /// </summary>
    public enum TypeQuarantaine
    {
        Normal = 0,
        Interdit = 1,
        Autorise = 2
    }
}
