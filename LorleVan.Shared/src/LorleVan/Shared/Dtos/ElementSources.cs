using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorleVan.Shared.Dtos
{
    /// <summary>Asks the server which model source each clash element belongs to (clash-sets/{id}/element-sources).</summary>
    public sealed class DetectElementSourcesRequest
    {
        [JsonProperty("clashGuids")] public List<string> ClashGuids { get; set; } = new List<string>();
    }

    public sealed class ElementSourcesResponse
    {
        [JsonProperty("clashSetId")] public string ClashSetId { get; set; }
        /// <summary>The distinct source files the clash elements come from.</summary>
        [JsonProperty("sources")] public List<string> Sources { get; set; } = new List<string>();
    }
}
