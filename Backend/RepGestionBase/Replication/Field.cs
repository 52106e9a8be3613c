namespace RepGestionBase.Replication
{
    /// <summary>
    /// A column and the value an instruction gives it.
    /// </summary>
    public class Field
    {
        public Field(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }
}
