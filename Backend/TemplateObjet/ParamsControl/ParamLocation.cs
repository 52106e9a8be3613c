namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// Who may change a setting.
    /// </summary>
    public enum ParamLocation
    {
        Administrator
    }
}
