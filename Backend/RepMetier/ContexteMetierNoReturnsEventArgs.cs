/*
 * Event data for a save, carrying alongside the context the list of results its jobs returned; the
 * in-transaction variant extends it.
 */
using System.Collections.Generic;
using RepGestionBase;
using RepGestionBase.Replication;

namespace RepMetier
{
    public class ContexteMetierNoReturnsEventArgs : ContexteMetierEventArgs
    {
        internal ContexteMetierNoReturnsEventArgs(ContexteMetier contexteMetier, List<NoReturns> noReturns)
            : base(contexteMetier)
        {
            NoReturns = noReturns;
        }

        /// <summary>
        /// What the save's jobs gave back.
        /// </summary>
        public List<NoReturns> NoReturns { get; }
    }
}
