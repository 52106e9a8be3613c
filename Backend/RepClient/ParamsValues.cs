using IOLicence;
using TemplateObjet.ParamsControl;

namespace RepClient
{
    /// <summary>
    /// The settings of the user a client works for.
    /// </summary>
    public class ParamsValues : IParamsValues
    {
        public LocalComportement LocalComportement { get; set; } = new LocalComportement();

        public string No_Profil { get; set; } = "";

        public string Username { get; set; } = "";

        public Licence Licence { get; } = new Licence();
    }
}
