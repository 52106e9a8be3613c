using System;
using LoadResources;

namespace TemplateObjet.Meth.Standard
{
    /// <summary>
    /// Thrown by ProgressTraitment.CancelCheck once the job was cancelled.
    /// </summary>
    public class CancelException : Exception
    {
        public CancelException()
            : base(LoadPack.Translate("Traitement annulé"))
        {
        }
    }
}
