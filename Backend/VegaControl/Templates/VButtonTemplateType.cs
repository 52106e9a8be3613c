namespace VegaControl.Templates
{
    /// <summary>
    /// The standard buttons a VButtonTemplate can be.
    /// </summary>
    public enum VButtonTemplateType
    {
        OK,
        Cancel
    }
}
