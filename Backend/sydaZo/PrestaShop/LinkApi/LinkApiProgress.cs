namespace sydaZo.PrestaShop.LinkApi
{
    /// <summary>
    /// Progress counters reported by the remote side.
    /// </summary>
    public class LinkApiProgress
    {
        public int done;
        public int todo;
        public int err;
    }
}
