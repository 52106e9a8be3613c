namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// How a setting is entered.
    /// </summary>
    public enum ParamType
    {
        BooleanChoice
    }
}
