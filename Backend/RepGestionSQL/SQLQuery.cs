namespace RepGestionSQL
{
    /// <summary>
    /// A query built piece by piece; Query gives its text.
    /// </summary>
    public abstract class SQLQuery
    {
        public abstract string Query { get; }
    }
}
