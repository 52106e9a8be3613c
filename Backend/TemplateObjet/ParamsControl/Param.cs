namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// A setting a plugin offers: its group, key, label, kind, default value, who may change it
    /// and its description.
    /// </summary>
    public class Param
    {
        public Param(string group, string key, string label, ParamType type, object defaultValue, ParamLocation location, string description)
        {
            Group = group;
            Key = key;
            Label = label;
            Type = type;
            DefaultValue = defaultValue;
            Location = location;
            Description = description;
        }

        public string Group { get; }
        public string Key { get; }
        public string Label { get; }
        public ParamType Type { get; }
        public object DefaultValue { get; }
        public ParamLocation Location { get; }
        public string Description { get; }
    }
}
