using System.Data;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Asks for a revision (full resend) of the store or company the field names. Sending it to
    /// that site is not rebuilt here: the request is recorded in rep_revision with its job.
    /// </summary>
    public class InsRevEntite : Instruction
    {
        private readonly Field _Entite;

        public InsRevEntite(Field entite)
            : base("rep_revision")
        {
            _Entite = entite;
        }

        internal override void Apply(IDbCommand command, NoReturns returns)
        {
            command.CommandText = string.Format("INSERT INTO rep_revision (no_job, champ, valeur) VALUES ({0}, {1}, {2})",
                AddParameter(command, returns.NoJob), AddParameter(command, _Entite.Name), AddParameter(command, _Entite.Value));
            command.ExecuteNonQuery();
        }
    }
}
