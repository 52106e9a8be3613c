namespace RepGestionBase.Utilitaire.IMessage
{
    /// <summary>
    /// Whether an attachment goes zipped: as the message's template says, or not, or yes.
    /// </summary>
    public enum UMessageAttachmentZipMethod
    {
        Use_Default,
        Zip,
        No_zip
    }
}
