namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// The settings of how the program behaves on this site, with their defaults.
    /// </summary>
    public class LocalComportement
    {
        /// <summary>
        /// Largest side, in pixels, of a photo added to a slideshow.
        /// </summary>
        public int DiaporamaInsertPhotoMaxSize { get; set; } = 800;

        /// <summary>
        /// Address of the loyalty service.
        /// </summary>
        public string FidelisaHost { get; set; } = "";

        /// <summary>
        /// The provider's name and key at the loyalty service.
        /// </summary>
        public string FidelisaProvider { get; set; } = "";
        public string FidelisaProviderKey { get; set; } = "";

        /// <summary>
        /// The mail address of the shop at the loyalty service; none turns the service off.
        /// </summary>
        public string FidelisaMail { get; set; } = "";
    }
}
