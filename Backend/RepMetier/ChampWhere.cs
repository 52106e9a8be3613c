namespace RepMetier
{
    /// <summary>
    /// The condition and the order with which a business object loads the rows of one of its
    /// tables, named by its alias (the table's name).
    /// </summary>
    public class ChampWhere
    {
        /// <param name="complement">kept as given; not used here</param>
        public ChampWhere(string alias, string where, string orderBy = "", string complement = "")
        {
            Alias = alias;
            Where = where;
            OrderBy = orderBy;
        }

        public string Alias { get; }

        public string Where { get; }

        public string OrderBy { get; }
    }
}
