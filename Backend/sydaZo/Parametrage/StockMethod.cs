using System.ComponentModel;

namespace sydaZo.Parametrage
{
    /// <summary>
    /// Which store stocks feed the online stock. The Description text is the label shown to users.
    /// </summary>
    public enum StockMethod
    {
        /// <summary>
        /// Everything IP stocks
        /// </summary>
        [Description("Tout le stock disponible")]
        All,
        /// <summary>
        /// Only Published stocks
        /// </summary>
        [Description("Celui des magasins publiés")]
        OnlyPublished,
        /// <summary>
        /// Only stocks of the online store
        /// </summary>
        [Description("Celui du magasin Internet seulement")]
        OnlyInternetMag,
        /// <summary>
        /// Only not published stocks
        /// </summary>
        [Description("Celui des magasins non publiés")]
        OnlyNotPublished,


        /// <summary>
        /// Stock is left out of the online sync entirely.
        /// </summary>
        [Description("Ne pas gérer le stock sur Internet")]
        DoNotHandle

    }
}
