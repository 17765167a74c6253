using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IxlaZo.Shared
{
    /// <summary>A feature the subscription check is asked about; sent by name.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum FeatureName { ListAndUpdate, CoordinationSetup, WiseAssistant, AIClashTitleUpdate, AIClashAssistant }

    /// <summary>Whether a clash set's matrix was chosen explicitly or follows the default.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MatrixAssignmentMode { Default, Explicit }
}
