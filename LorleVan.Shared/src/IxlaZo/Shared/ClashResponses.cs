/*
 * Describes JSON shapes of the clash service: analysed clashes with their recommended workflow
 * values and rule-match facts, set-level statistics and option lists, and the metadata sent with a
 * viewpoint-model upload. Newtonsoft maps each property by its JsonProperty name, so renaming a C#
 * property leaves the JSON unchanged, while editing an attribute string changes the wire format.
 * The types only hold values; apart from the empty-list default on AnalyzedClashes, nothing here
 * validates or fills them.
 */
using System;
using System.Collections.Generic;
using LorleVan.Shared.Models;
using Newtonsoft.Json;

namespace IxlaZo.Shared
{
    /// <summary>A stored clash with the workflow values the server recommends for it.</summary>
    public class HydratedNavClash
    {
        [JsonProperty("clashId")] public string ClashId { get; set; }
        [JsonProperty("clashGuid")] public string ClashGuid { get; set; }
        /// <summary>
        /// Null when the answer carries no recommended status; the same holds for the priority and
        /// contact below.
        /// </summary>
        [JsonProperty("recommendedStatus")] public ClashStatusOption RecommendedStatus { get; set; }
        [JsonProperty("recommendedPriority")] public ClashPriorityOption RecommendedPriority { get; set; }
        /// <summary>Flat colours, read when the option objects carry none.</summary>
        [JsonProperty("recommendedStatusColor")] public string RecommendedStatusColor { get; set; }
        [JsonProperty("recommendedPriorityColor")] public string RecommendedPriorityColor { get; set; }
        [JsonProperty("recommendedContact")] public Contact RecommendedContact { get; set; }
        [JsonProperty("tags")] public List<string> Tags { get; set; }
        [JsonProperty("matchedClashRuleId")] public string MatchedClashRuleId { get; set; }
        [JsonProperty("matchedClashRule")] public string MatchedClashRule { get; set; }
        [JsonProperty("matchedRuleAssignmentSource")] public string MatchedRuleAssignmentSource { get; set; }
        [JsonProperty("matchedRuleOverrideEvidence")] public string MatchedRuleOverrideEvidence { get; set; }
        [JsonProperty("matchedRuleOverrideFields")] public List<string> MatchedRuleOverrideFields { get; set; }
        /// <summary>
        /// Plain bools read false when the field is absent, so a missing flag cannot be told apart
        /// from false.
        /// </summary>
        [JsonProperty("matchedRuleIsStale")] public bool MatchedRuleIsStale { get; set; }
        [JsonProperty("matchedRuleIsMissing")] public bool MatchedRuleIsMissing { get; set; }
    }

    /// <summary>GET clash-sets/{id}/analyzed-clashes.</summary>
    public class AnalyzedClashesResponse
    {
        [JsonProperty("clashSetId")] public string ClashSetId { get; set; }
        [JsonProperty("clashSetName")] public string ClashSetName { get; set; }
        /// <summary>
        /// Reads 0 when absent, so it may disagree with the length of AnalyzedClashes.
        /// </summary>
        [JsonProperty("totalAnalyzedClashes")] public int TotalAnalyzedClashes { get; set; }
        [JsonProperty("analysisStatus")] public string AnalysisStatus { get; set; }
        /// <summary>
        /// Nullable, so an absent or null date stays null instead of becoming
        /// DateTimeOffset.MinValue.
        /// </summary>
        [JsonProperty("analysisCompletionDate")] public DateTimeOffset? AnalysisCompletionDate { get; set; }
        [JsonProperty("matrixAssignedDate")] public DateTimeOffset? MatrixAssignedDate { get; set; }
        [JsonProperty("clashPriorityAssignmentMatrixId")] public string ClashPriorityAssignmentMatrixId { get; set; }
        /// <summary>
        /// Starts as an empty list, but an explicit null in the JSON replaces it under default
        /// serializer settings.
        /// </summary>
        [JsonProperty("analyzedClashes")] public List<HydratedNavClash> AnalyzedClashes { get; set; } = new List<HydratedNavClash>();
        /// <summary>
        /// Null when the server sends no statistics block.
        /// </summary>
        [JsonProperty("statistics")] public AnalysisStatistics Statistics { get; set; }
        /// <summary>
        /// No default here, unlike AnalyzedClashes: null when absent, so callers must check before
        /// enumerating.
        /// </summary>
        [JsonProperty("availablePriorities")] public List<ClashPriorityOption> AvailablePriorities { get; set; }
        [JsonProperty("availableStatuses")] public List<ClashStatusOption> AvailableStatuses { get; set; }
    }

    public class AnalysisStatistics
    {
        [JsonProperty("totalAnalyzed")] public int TotalAnalyzed { get; set; }
        [JsonProperty("withMatchedRules")] public int WithMatchedRules { get; set; }
        [JsonProperty("withoutMatchedRules")] public int WithoutMatchedRules { get; set; }
        [JsonProperty("withOverriddenRuleValues")] public int WithOverriddenRuleValues { get; set; }
        [JsonProperty("withStaleMatchedRules")] public int WithStaleMatchedRules { get; set; }
        /// <summary>
        /// Null when absent; keys are whatever names the server sends.
        /// </summary>
        [JsonProperty("priorityDistribution")] public Dictionary<string, int> PriorityDistribution { get; set; }
        [JsonProperty("statusDistribution")] public Dictionary<string, int> StatusDistribution { get; set; }
        [JsonProperty("topContactCompanies")] public Dictionary<string, int> TopContactCompanies { get; set; }
        [JsonProperty("topMatchedRules")] public Dictionary<string, int> TopMatchedRules { get; set; }
    }

    /// <summary>The "metadata" part of a viewpoint-model upload, from the GLB that was built.</summary>
    public class ClashViewpointModelMetadata
    {
        /// <summary>
        /// Array length is not checked, so a point is expected but not enforced to have three
        /// values.
        /// </summary>
        [JsonProperty("anchorWorldMeters")] public double[] AnchorWorldMeters { get; set; }
        [JsonProperty("boundsMinWorldMeters")] public double[] BoundsMinWorldMeters { get; set; }
        [JsonProperty("boundsMaxWorldMeters")] public double[] BoundsMaxWorldMeters { get; set; }
        /// <summary>
        /// Held as int, so the reported size is limited to int range.
        /// </summary>
        [JsonProperty("bytes")] public int Bytes { get; set; }
        [JsonProperty("triangleCount")] public int TriangleCount { get; set; }
        [JsonProperty("contentHash")] public string ContentHash { get; set; }
    }
}
