/*
 * Event data for a load: the context, the per-alias conditions the load was asked with, and the
 * read context its rows report to.
 */
using System.Linq;
using RepGestionBase;

namespace RepMetier
{
    public class ContexteMetierForLoadEventArgs : ContexteMetierEventArgs
    {
        private readonly ChampWhere[] _Wheres;

        internal ContexteMetierForLoadEventArgs(ContexteMetier contexteMetier, ChampWhere[] wheres, ContexteDeLecture contexteDeLecture)
            : base(contexteMetier)
        {
            _Wheres = wheres;
            ContexteDeLecture = contexteDeLecture;
        }

        public ContexteDeLecture ContexteDeLecture { get; }

        /// <summary>
        /// The condition given for the alias, or "".
        /// </summary>
        public string ReturnCondition(string alias)
        {
            // When an alias appears twice the first match wins; an alias never given yields "",
            // not null.
            return _Wheres.FirstOrDefault(w => w.Alias == alias)?.Where ?? "";
        }
    }
}
