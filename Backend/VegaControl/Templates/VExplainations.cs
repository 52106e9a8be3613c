using System;
using System.Drawing;
using System.Windows.Forms;

namespace VegaControl.Templates
{
    /// <summary>
    /// An explanation shown in a window: a label of fixed width whose text wraps over its lines;
    /// it grows downwards when its text needs more lines than its height holds.
    /// </summary>
    public class VExplainations : Label
    {
        /// <summary>
        /// The label keeps the colours set on it rather than those of a theme. No theme ships, so
        /// the colours set always stay.
        /// </summary>
        public bool ColorFix { get; set; }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Height = Math.Max(Height, TextRenderer.MeasureText(Text, Font, new Size(Width, 0), TextFormatFlags.WordBreak).Height);
        }
    }
}
