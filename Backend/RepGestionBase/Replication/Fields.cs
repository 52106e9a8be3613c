/*
 * Holds the fields of one row as a list of named values, in the order they were given.
 */
using System.Collections.Generic;
using System.Linq;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// The fields of one row.
    /// </summary>
    public class Fields : List<Field>
    {
        public Fields()
        {
        }

        public Fields(IEnumerable<Field> fields)
            : base(fields)
        {
        }

        /// <summary>
        /// Returns the first field with that name, or null when there is none; a later field with
        /// the same name is never found.
        /// </summary>
        internal Field this[string name] => this.FirstOrDefault(f => f.Name == name);
    }
}
