namespace RepMetier
{
    /// <summary>
    /// Handle of a row for the life of its business object; in replication instructions it
    /// stands for the key of a row not inserted yet, until the replicator generates it.
    /// </summary>
    public class MagicNumber
    {
        /// <summary>
        /// The key generated for the row, once inserted.
        /// </summary>
        internal long? No { get; set; }
    }
}
