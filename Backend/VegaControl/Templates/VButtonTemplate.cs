using System.Windows.Forms;
using LoadResources;

namespace VegaControl.Templates
{
    /// <summary>
    /// A standard button: it shows the caption of the template it is given.
    /// </summary>
    public class VButtonTemplate : Button
    {
        private VButtonTemplateType _ButtonTemplate;

        /// <summary>
        /// The standard button this is; setting it sets the caption ("OK", "Annuler").
        /// </summary>
        public VButtonTemplateType ButtonTemplate
        {
            get
            {
                return _ButtonTemplate;
            }
            set
            {
                _ButtonTemplate = value;
                if (value == VButtonTemplateType.OK)
                {
                    Text = LoadPack.Translate("OK");
                }
                else if (value == VButtonTemplateType.Cancel)
                {
                    Text = LoadPack.Translate("Annuler");
                }
            }
        }
    }
}
