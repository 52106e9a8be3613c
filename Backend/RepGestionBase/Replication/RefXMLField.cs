namespace RepGestionBase.Replication
{
    /// <summary>
    /// A column whose value is an XML document.
    /// </summary>
    public class RefXMLField : Field
    {
        public RefXMLField(string name, string xml)
            : base(name, xml)
        {
        }
    }
}
