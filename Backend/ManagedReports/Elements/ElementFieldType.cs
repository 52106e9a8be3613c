namespace ManagedReports.Elements
{
    /// <summary>
    /// The type of the values of an element.
    /// </summary>
    public enum ElementFieldType
    {
        TEXTE,
        ENTIER,
        REEL,
        REEL3,
        MONETAIRE,
        POURCENT,
        RATIO,
        BOOLEEN
    }
}
