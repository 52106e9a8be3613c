/*
 * Event data carrying the business context of an operation; the load and save argument types
 * extend it.
 */
using System;
using RepGestionBase;

namespace RepMetier
{
    public class ContexteMetierEventArgs : EventArgs
    {
        internal ContexteMetierEventArgs(ContexteMetier contexteMetier)
        {
            ContexteMetier = contexteMetier;
        }

        public ContexteMetier ContexteMetier { get; }
    }
}
