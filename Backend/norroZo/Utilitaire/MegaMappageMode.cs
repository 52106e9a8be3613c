namespace norroZo.Utilitaire
{
    /// <summary>
    /// How a category of MegaMappage keeps its pairs: all loaded at first use (Buffered), kept as
    /// they are read (Cached), or read from the database at each call (Direct).
    /// </summary>
    public enum MegaMappageMode
    {
        Buffered,
        Cached,
        Direct
    }
}
