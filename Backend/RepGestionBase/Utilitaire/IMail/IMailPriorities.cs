namespace RepGestionBase.Utilitaire.IMail
{
    /// <summary>
    /// Priority of a message.
    /// </summary>
    public enum IMailPriorities
    {
        Normal,
        Low,
        High
    }
}
