/*
 * Summary of one clash set as read from or written to JSON, each property mapped to a camelCase
 * key. When a key is absent, MatrixAssignmentMode stays Explicit, dates and counts keep their type
 * defaults, and strings, the list and nullable fields stay null.
 */
using LorleVan.Shared.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IxlaZo.Shared
{
    public class ClashSetSummaryDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// A missing createdTime leaves default(DateTimeOffset), not null, so an unset value cannot
        /// be told from a real one by type alone.
        /// </summary>
        [JsonProperty("createdTime")]
        public DateTimeOffset CreatedTime { get; set; }

        [JsonProperty("lastUpdated")]
        public DateTimeOffset LastUpdated { get; set; }

        [JsonProperty("createdById")]
        public string CreatedById { get; set; }

        [JsonProperty("clashCount")]
        public int ClashCount { get; set; }

        [JsonProperty("sharedWithUserCount")]
        public int SharedWithUserCount { get; set; }

        [JsonProperty("clashTestGuids")]
        public List<string> ClashTestGuids { get; set; }

        [JsonProperty("projectId")]
        public string ProjectId { get; set; }

        [JsonProperty("clashPriorityAssignmentMatrixId")]
        public string ClashPriorityAssignmentMatrixId { get; set; }

        [JsonProperty("matrixName")]
        public string MatrixName { get; set; }

        /// <summary>
        /// The initialiser makes Explicit the value whenever the JSON omits this key.
        /// </summary>
        [JsonProperty("matrixAssignmentMode")]
        public MatrixAssignmentMode MatrixAssignmentMode { get; set; } = MatrixAssignmentMode.Explicit;

        [JsonProperty("analysisStatus")]
        public string AnalysisStatus { get; set; }

        /// <summary>
        /// Nullable, so an absent or null completion date stays null instead of becoming a default
        /// timestamp.
        /// </summary>
        [JsonProperty("analysisCompletionDate")]
        public DateTimeOffset? AnalysisCompletionDate { get; set; }

        /// <summary>
        /// The Coordination Model Profile this set was analysed under.
        /// </summary>
        [JsonProperty("coordinationModelProfileId", NullValueHandling = NullValueHandling.Ignore)]
        public string CoordinationModelProfileId { get; set; }

        /// <summary>Revision of the pinned Coordination Model Profile.</summary>
        [JsonProperty("coordinationModelProfileRevision", NullValueHandling = NullValueHandling.Ignore)]
        public long? CoordinationModelProfileRevision { get; set; }
    }
}
