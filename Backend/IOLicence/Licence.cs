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
    }
}
