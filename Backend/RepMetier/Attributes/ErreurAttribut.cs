using System;

namespace RepMetier.Attributes
{
    /// <summary>
    /// On ListCheckData: the text of one error code it returns, as "code : message".
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ErreurAttribut : Attribute
    {
        public ErreurAttribut(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }
}
