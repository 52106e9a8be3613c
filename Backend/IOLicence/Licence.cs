namespace IOLicence
{
    /// <summary>
    /// The licence of the installation. No licence is installed here, so it has neither number
    /// nor holder.
    /// </summary>
    public class Licence
    {
        public string LicenceID { get; } = "";

        public string Name { get; } = "";

        /// <summary>
        /// Whether the licence covers the module; without a licence, none is.
        /// </summary>
        public bool Allows(string module)
        {
            return false;
        }
    }
}
