namespace RepMetier.CMetier
{
    /// <summary>
    /// Ties the root rows of a business object to it.
    /// </summary>
    public class ContexteCMetier
    {
        public ContexteCMetier(RepGestionBase.CMetier metier)
        {
            Metier = metier;
        }

        public RepGestionBase.CMetier Metier { get; }
    }
}
