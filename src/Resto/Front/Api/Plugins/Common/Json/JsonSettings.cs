/*
 * The JSON settings that requests and stored data share, and the extensions that copy them with
 * another formatting and serialize an object with them. Default is a new instance on each read,
 * so no caller can change the settings of another.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.Plugins.Common.Json
{
    public static class JsonSettings
    {
        public static JsonSerializerSettings Default => new JsonSerializerSettings();

        public static JsonSerializerSettings WithFormatting(this JsonSerializerSettings settings, Formatting formatting)
        {
            return new JsonSerializerSettings(settings) { Formatting = formatting };
        }

        public static string ToJson(this object value, JsonSerializerSettings settings)
        {
            return JsonConvert.SerializeObject(value, settings);
        }
    }
}
