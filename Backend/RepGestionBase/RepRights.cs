namespace RepGestionBase
{
    /// <summary>
    /// The rights of the one a context acts for; the service may run everything.
    /// </summary>
    public class RepRights
    {
        public bool Allows(string entry)
        {
            return true;
        }
    }
}
