namespace RepMetier
{
    /// <summary>
    /// One row of data as a report reads it: its values by property, and its key.
    /// </summary>
    public abstract class MetierData
    {
        /// <summary>
        /// </summary>
        /// <param name="source">The object the row comes from; null when it has none.</param>
        protected MetierData(object source)
        {
        }

        /// <summary>
        /// The value of a property; with indice, its value in the detail column of that key.
        /// </summary>
        public abstract object GetElement(string propriete, string sqlField = null, object indice = null);

        public abstract object GetId();
    }
}
