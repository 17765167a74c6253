/*
 * JSON shapes for coordination data, serialized with Newtonsoft.Json: endpoints, search sets built
 * from groups of property/value conditions, clash tests, skipped rules, and a publish summary with
 * its finalize request and response. The materialization manifest holds search sets, skipped rules
 * and the two endpoint lists, while each page holds clash tests. The types carry no logic, and the
 * wire names come only from the JsonProperty strings, so renaming a C# property leaves the JSON as
 * it is while editing an attribute string changes the contract.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorleVan.Shared.Models
{
    /// <summary>
    /// Fills the manifest's lists of endpoints found on one side only; AssignmentProvenance is left
    /// out of the JSON when null.
    /// </summary>
    public sealed class CoordinationEndpoint
    {
        /// <summary>
        /// The model's endpoint-assignment provenance when this endpoint was resolved.
        /// </summary>
        [JsonProperty("assignmentProvenance", NullValueHandling = NullValueHandling.Ignore)]
        public ModelAssignmentProvenance AssignmentProvenance { get; set; }

        /// <summary>
        /// The model object's class name.
        /// </summary>
        [JsonProperty("className")]
        public string ClassName { get; set; }

        /// <summary>
        /// The discipline term attributed to the endpoint.
        /// </summary>
        [JsonProperty("matchDiscipline")]
        public string MatchDiscipline { get; set; }
    }

    /// <summary>
    /// Each search set is a list of condition groups; a new instance starts with an empty list, so
    /// a builder can add groups without a null check.
    /// </summary>
    public sealed class CoordinationSearchSetDefinition
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("folder")]
        public string Folder { get; set; }

        [JsonProperty("groups")]
        public List<CoordinationSearchConditionGroup> Groups { get; set; } = new List<CoordinationSearchConditionGroup>();
    }

    public sealed class CoordinationSearchConditionGroup
    {
        /// <summary>
        /// DefaultValueHandling.Ignore drops false from the output, and a missing field reads back
        /// as false, so only true ever appears on the wire.
        /// </summary>
        [JsonProperty("wholeSource", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool WholeSource { get; set; }

        /// <summary>
        /// Omitted from the JSON when null, as LevelIdentity is, so a reader has to treat an absent
        /// field and null alike.
        /// </summary>
        [JsonProperty("sourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string SourceId { get; set; }

        /// <summary>
        /// The level identity for this group, when there is one.
        /// </summary>
        [JsonProperty("levelIdentity", NullValueHandling = NullValueHandling.Ignore)]
        public string LevelIdentity { get; set; }

        [JsonProperty("conditions")]
        public List<CoordinationSearchCondition> Conditions { get; set; } = new List<CoordinationSearchCondition>();
    }

    public sealed class CoordinationSearchCondition
    {
        /// <summary>
        /// Starts as a new PropertyKey, so a freshly built condition never has a null Property
        /// before a value is assigned.
        /// </summary>
        [JsonProperty("property")]
        public PropertyKey Property { get; set; } = new PropertyKey();

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public sealed class CoordinationClashTestDefinition
    {
        [JsonProperty("ruleId")]
        public string RuleId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Plain strings; nothing in these types checks them against the Key of any search set in
        /// the manifest.
        /// </summary>
        [JsonProperty("setAKey")]
        public string SetAKey { get; set; }

        [JsonProperty("setBKey")]
        public string SetBKey { get; set; }

        [JsonProperty("selfIntersect")]
        public bool SelfIntersect { get; set; }

        [JsonProperty("detectionType")]
        public ClashDetectionType DetectionType { get; set; }

        /// <summary>
        /// Clash tolerance in meters.
        /// </summary>
        [JsonProperty("toleranceMeters")]
        public double ToleranceMeters { get; set; }
    }

    /// <summary>
    /// Lands in the manifest's SkippedRules, pairing a rule id with a free-text reason.
    /// </summary>
    public sealed class CoordinationSkippedRule
    {
        [JsonProperty("ruleId")]
        public string RuleId { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }
    }

    public sealed class PublishSourceSummary
    {
        [JsonProperty("federationIdentity")]
        public string FederationIdentity { get; set; }

        /// <summary>
        /// Starts as an empty list, so a summary with no sources serializes as an empty array.
        /// </summary>
        [JsonProperty("sources")]
        public List<CoordinationModelSourceDescriptor> Sources { get; set; } = new List<CoordinationModelSourceDescriptor>();
    }

    public sealed class PublishFinalizeRequest
    {
        [JsonProperty("publishOperationId")]
        public string PublishOperationId { get; set; }
    }

    public sealed class PublishFinalizeResponse
    {
        [JsonProperty("state")]
        public string State { get; set; }

        /// <summary>
        /// Plain int counts; the response itself places no limits on their range.
        /// </summary>
        [JsonProperty("expectedClashes")]
        public int ExpectedClashes { get; set; }

        [JsonProperty("propertyDocuments")]
        public int PropertyDocuments { get; set; }

        [JsonProperty("analysisQueued")]
        public bool AnalysisQueued { get; set; }
    }
}
