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
    }
}
