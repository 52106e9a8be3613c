using System.Windows.Forms;

namespace VegaControl.Templates
{
    /// <summary>
    /// An explanation shown in a window: a label of fixed width whose text wraps over its lines.
    /// </summary>
    public class VExplainations : Label
    {
        /// <summary>
        /// The label keeps the colours set on it rather than those of a theme. No theme ships, so
        /// the colours set always stay.
        /// </summary>
        public bool ColorFix { get; set; }
    }
}
