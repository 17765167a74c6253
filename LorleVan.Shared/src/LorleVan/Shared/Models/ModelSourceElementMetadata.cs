/*
 * JSON shape of an element's source metadata: SourceIdentity starts as an empty string and is
 * always written, while the label, discipline and provenance are omitted when null.
 */
using Newtonsoft.Json;

namespace LorleVan.Shared.Models
{
    public sealed class ModelSourceElementMetadata
    {
        [JsonProperty("sourceIdentity")]
        public string SourceIdentity { get; set; } = string.Empty;

        [JsonProperty("sourceLabel", NullValueHandling = NullValueHandling.Ignore)]
        public string SourceLabel { get; set; }

        [JsonProperty("discipline", NullValueHandling = NullValueHandling.Ignore)]
        public string Discipline { get; set; }

        [JsonProperty("assignmentProvenance", NullValueHandling = NullValueHandling.Ignore)]
        public ModelAssignmentProvenance AssignmentProvenance { get; set; }
    }
}
