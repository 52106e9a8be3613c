using System.Collections.Generic;

namespace IOLicence
{
    /// <summary>
    /// What a user may see of a domain: the elements of reports denied to him.
    /// </summary>
    public class Rights
    {
        public HashSet<string> DeniedElements { get; } = new HashSet<string>();

        /// <summary>
        /// Whether the user may see the values of an element.
        /// </summary>
        public bool CanSee(string elementUid)
        {
            return !DeniedElements.Contains(elementUid ?? "");
        }
    }
}
