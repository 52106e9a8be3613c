namespace RepCommon
{
    /// <summary>
    /// What a business object may do with a column: Deny, neither read nor written; R, read and
    /// written only when its row is created; ReadOnly, read and never written; RW, read and
    /// written.
    /// </summary>
    public enum TypeRW
    {
        Deny,
        R,
        ReadOnly,
        RW
    }
}
