using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TemplateObjet
{
    public static class SerializableJSON<T>
    {
        /// <summary>
        /// Reads JSON into the public fields of T, by exact name; unknown keys are ignored and an
        /// empty text gives default(T). Malformed JSON throws.
        /// </summary>
        public static T LoadFromJSON(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return default(T);
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }
}
