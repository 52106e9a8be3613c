using System.Windows.Forms;

namespace AvForm
{
    /// <summary>
    /// Base of the program's windows: a form with the tooltip its controls share.
    /// </summary>
    public class VForm : Form
    {
        /// <summary>
        /// The tooltip of the form's controls; made here, before the derived form lays them out.
        /// </summary>
        protected ToolTip vToolTip;

        public VForm()
        {
            vToolTip = new ToolTip();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                vToolTip.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
