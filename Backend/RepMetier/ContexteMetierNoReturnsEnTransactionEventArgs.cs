using System.Collections.Generic;
using RepGestionBase;
using RepGestionBase.Replication;

namespace RepMetier
{
    /// <summary>
    /// A save before its commit: jobs sent now belong to it.
    /// </summary>
    public class ContexteMetierNoReturnsEnTransactionEventArgs : ContexteMetierNoReturnsEventArgs
    {
        internal ContexteMetierNoReturnsEnTransactionEventArgs(ContexteMetier contexteMetier, ContexteDeSauvegarde contexteDeSauvegarde, List<NoReturns> noReturns)
            : base(contexteMetier, noReturns)
        {
            ContexteDeSauvegarde = contexteDeSauvegarde;
        }

        public ContexteDeSauvegarde ContexteDeSauvegarde { get; }
    }
}
