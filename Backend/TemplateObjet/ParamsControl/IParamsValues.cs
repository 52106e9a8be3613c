using IOLicence;

namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// The values of a user's settings, and who the user is.
    /// </summary>
    public interface IParamsValues
    {
        LocalComportement LocalComportement { get; }

        string No_Profil { get; }

        string Username { get; }

        Licence Licence { get; }
    }
}
