namespace RepMetier
{
    /// <summary>
    /// How new rows of a table are written. The replicator here generates the key of every new
    /// row, so all modes insert alike.
    /// </summary>
    public enum TypeInsWrite
    {
        Standard,
        AUTO_INSERT_GENERATED_NUMBER,
        AUTO_MODIFY,
        OuvranteGroup
    }
}
