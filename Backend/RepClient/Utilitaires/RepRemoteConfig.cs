namespace RepClient.Utilitaires
{
    /// <summary>
    /// The mail gateway the service sends through.
    /// </summary>
    public class RepRemoteConfig
    {
        public string SmtpHost { get; set; } = "";
        public int SmtpPort { get; set; } = 25;
        public bool SmtpSSL { get; set; }
        public string SmtpUser { get; set; } = "";
        public string SmtpPassword { get; set; } = "";
    }
}
