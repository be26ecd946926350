// Replacement of the client's CommonUtils library type JsonUtils: JSON text to and from objects
// (the client's own library, not in this repository). The work is Newtonsoft.Json's.
using Newtonsoft.Json;

namespace IxneVia.Client.CommonUtils.Utils
{
    public static class JsonUtils
    {
        private static readonly JsonSerializerSettings s_ReadSettings = new JsonSerializerSettings
        {
            // keep date-like strings as strings, as a page's JSON.parse does
            DateParseHandling = DateParseHandling.None
        };

        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// The JSON text as a JObject, JArray or JValue; null for empty text or text that is not
        /// JSON. The text is passed by reference and left as it is.
        /// </summary>
        public static object Deserialize(ref string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                return JsonConvert.DeserializeObject(json, s_ReadSettings);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
