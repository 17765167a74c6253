using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorleVan.Shared.Models
{
    /// <summary>One property value read from a model item, keyed by display and internal names.</summary>
    public sealed class ModelPropertyValue
    {
        public PropertyKey Property { get; set; }
        public string Value { get; set; }
    }

    /// <summary>An item's source label and discipline as its mapping resolves them, with why any is missing.</summary>
    public sealed class ResolvedModelSourceAssignment
    {
        public string SourceId { get; set; }
        public string SourceLabel { get; set; }
        public string Discipline { get; set; }
        public List<ModelSourceMappingDiagnostic> Diagnostics { get; set; } = new List<ModelSourceMappingDiagnostic>();
        public ModelAssignmentProvenance Provenance { get; set; }
    }

    /// <summary>One clash element as uploaded: identity, naming fields and where its labels came from.</summary>
    public sealed class ElementProperty
    {
        [JsonProperty("elementId")] public string ElementId { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("layer")] public string Layer { get; set; }
        [JsonProperty("discipline")] public string Discipline { get; set; }
        [JsonProperty("sourceIdentity")] public string SourceIdentity { get; set; }
        [JsonProperty("sourceLabel")] public string SourceLabel { get; set; }
        [JsonProperty("assignmentProvenance")] public ModelAssignmentProvenance AssignmentProvenance { get; set; }
    }
}
