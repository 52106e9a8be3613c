using TemplateObjet.ParamsControl;

namespace RepClient
{
    /// <summary>
    /// The settings of the user a client works for.
    /// </summary>
    public class ParamsValues : IParamsValues
    {
        public LocalComportement LocalComportement { get; } = new LocalComportement();
    }
}
