using System;
using Newtonsoft.Json;

namespace LorleVan.LocalAi.Models
{
    /// <summary>
    /// One downloadable model as the catalog (catalog.json) lists it. IsDownloaded and
    /// DownloadedUtc are not part of the catalog: ModelManager fills them from the models folder.
    /// </summary>
    public class ModelInfo
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("provider")] public string Provider { get; set; }
        [JsonProperty("filename")] public string Filename { get; set; }
        [JsonProperty("url")] public string Url { get; set; }
        [JsonProperty("sha256")] public string Sha256 { get; set; }
        [JsonProperty("sizeBytes")] public long SizeBytes { get; set; }
        [JsonProperty("isRecommended")] public bool IsRecommended { get; set; }
        [JsonIgnore] public bool IsDownloaded { get; set; }
        [JsonIgnore] public DateTime? DownloadedUtc { get; set; }
    }

    /// <summary>Root of catalog.json: <c>{ "models": [ ... ] }</c>.</summary>
    public class ModelCatalogDocument
    {
        [JsonProperty("models")] public System.Collections.Generic.List<ModelInfo> Models { get; set; } = new System.Collections.Generic.List<ModelInfo>();
    }
}
