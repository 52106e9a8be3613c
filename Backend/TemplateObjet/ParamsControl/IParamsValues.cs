namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// The values of a user's settings.
    /// </summary>
    public interface IParamsValues
    {
        LocalComportement LocalComportement { get; }
    }
}
