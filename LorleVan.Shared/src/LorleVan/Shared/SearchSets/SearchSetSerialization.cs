using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LorleVan.Shared.SearchSets
{
    /// <summary>
    /// One JSON form for presets in settings, exported files and copies: enums by name, so a
    /// reordered enum never changes a stored preset.
    /// </summary>
    public static class SearchSetSerialization
    {
        /// <summary>A fresh instance each time, so no caller can change another's settings.</summary>
        public static JsonSerializerSettings Settings => new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            NullValueHandling = NullValueHandling.Ignore,
            // Lists are replaced, not appended to the initialised empty ones.
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static string Serialize(object value) => JsonConvert.SerializeObject(value, Formatting.Indented, Settings);

        public static T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);

        /// <summary>A deep copy through the stored form.</summary>
        public static SearchSetDefinition Clone(SearchSetDefinition definition)
            => definition == null ? null : Deserialize<SearchSetDefinition>(Serialize(definition));
    }
}
