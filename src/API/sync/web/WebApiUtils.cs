using Newtonsoft.Json;
using System.Reflection;

namespace CEFBrowserProcess.API.sync.web
{
    internal static class WebApiUtils
    {
        /// <summary>
        /// The name that the page uses for T's property: its [JsonProperty] name, or the property's
        /// own name without one.
        /// </summary>
        public static string GetPropertyJsonName<T>(string propertyName)
        {
            return typeof(T).GetProperty(propertyName)?.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName ?? propertyName;
        }
    }
}
