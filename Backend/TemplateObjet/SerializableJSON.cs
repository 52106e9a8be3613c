using System.Text;

namespace TemplateObjet
{
    public static class SerializableJSON
    {
        /// <summary>
        /// Escapes a text for a JSON string; the caller writes the quotes. Null gives "".
        /// </summary>
        public static string StringJSON(string s)
        {
            if (s == null)
                return "";
            // The extra 8 leave room for a few escapes beyond the text's own length.
            var sb = new StringBuilder(s.Length + 8);
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                            sb.AppendFormat("\\u{0:x4}", (int)c);
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
