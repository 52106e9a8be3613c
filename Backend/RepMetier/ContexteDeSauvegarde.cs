using RepGestionBase;

namespace RepMetier
{
    /// <summary>
    /// One save of a business object.
    /// </summary>
    public class ContexteDeSauvegarde
    {
        internal ContexteDeSauvegarde(ContexteMetier contexteMetier)
        {
            ContexteMetier = contexteMetier;
        }

        public ContexteMetier ContexteMetier { get; }
    }
}
