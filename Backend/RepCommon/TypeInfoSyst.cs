namespace RepCommon
{
    /// <summary>
    /// Kind of system information a profile may subscribe to.
    /// </summary>
    public enum TypeInfoSyst
    {
        SystemAlerts
    }
}
