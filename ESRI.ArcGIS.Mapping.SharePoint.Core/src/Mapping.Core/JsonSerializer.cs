using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ESRI.ArcGIS.Mapping.Core
{
    /// <summary>
    /// Reads and writes the data contracts as JSON, the form kept in list items, folder properties,
    /// field schema attributes and the hidden fields the hosted page reads. Dictionaries are written
    /// as plain JSON objects, e.g. {"sourceCountry":"US"}.
    /// </summary>
    public static class JsonSerializer
    {
        private static readonly DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };

        public static string Serialize<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T), settings).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Null or empty text, or text that is not JSON of this contract, gives the default value
        /// (null for classes), so callers test the result rather than catch.
        /// </summary>
        public static T Deserialize<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
                return default(T);
            try
            {
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return (T)new DataContractJsonSerializer(typeof(T), settings).ReadObject(stream);
                }
            }
            catch (SerializationException)
            {
                return default(T);
            }
        }
    }
}
