using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorleVan.Shared.Models
{
    /// <summary>
    /// Lightweight, paged representation of a Matrix-backed ClashProfile. The manifest carries
    /// Search Set definitions and summary information; the clash tests themselves are delivered
    /// in separate pages.
    /// </summary>
    public sealed class CoordinationMaterializationManifest
    {
        [JsonProperty("profileId")]
        public string ProfileId { get; set; }

        [JsonProperty("profileRevision")]
        public long ProfileRevision { get; set; }

        /// <summary>
        /// Identifies the Matrix this profile revision was resolved from; the watermark and rule
        /// revision below pin which state of it.
        /// </summary>
        [JsonProperty("matrixId")]
        public string MatrixId { get; set; }

        /// <summary>
        /// The Matrix <c>updatedAt</c> watermark this manifest was resolved against.
        /// </summary>
        [JsonProperty("matrixUpdatedAt")]
        public DateTimeOffset MatrixUpdatedAt { get; set; }

        /// <summary>
        /// Together with the rules revision, this identifies the set of rules the pages were built
        /// from.
        /// </summary>
        [JsonProperty("matrixRuleGenerationId")]
        public string MatrixRuleGenerationId { get; set; }

        [JsonProperty("matrixRulesRevision")]
        public long MatrixRulesRevision { get; set; }

        /// <summary>
        /// Hash identifying the resolved definition. Used to verify that the pages a client
        /// downloads later belong to the same resolution.
        /// </summary>
        [JsonProperty("definitionHash")]
        public string DefinitionHash { get; set; }

        /// <summary>
        /// Every list starts empty so a response that omits the field reads as an empty list rather
        /// than null.
        /// </summary>
        [JsonProperty("searchSets")]
        public List<CoordinationSearchSetDefinition> SearchSets { get; set; } = new List<CoordinationSearchSetDefinition>();

        [JsonProperty("clashTestCount")]
        public int ClashTestCount { get; set; }

        /// <summary>
        /// Page size and count describe how the clash tests are split; ClashTestCount totals the
        /// tests across all pages.
        /// </summary>
        [JsonProperty("pageSize")]
        public int PageSize { get; set; }

        [JsonProperty("pageCount")]
        public int PageCount { get; set; }

        /// <summary>
        /// These hashes can be compared with each page's PageHash to check a downloaded page.
        /// </summary>
        [JsonProperty("pageHashes")]
        public List<string> PageHashes { get; set; } = new List<string>();

        [JsonProperty("warnings")]
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// Rules the server could not turn into clash tests, with the reason for each.
        /// </summary>
        [JsonProperty("skippedRules")]
        public List<CoordinationSkippedRule> SkippedRules { get; set; } = new List<CoordinationSkippedRule>();

        /// <summary>
        /// Endpoints named by the Matrix that the model does not contain, and the reverse in the
        /// next list.
        /// </summary>
        [JsonProperty("matrixEndpointsAbsentFromModel")]
        public List<CoordinationEndpoint> MatrixEndpointsAbsentFromModel { get; set; } = new List<CoordinationEndpoint>();

        [JsonProperty("modelEndpointsAbsentFromMatrix")]
        public List<CoordinationEndpoint> ModelEndpointsAbsentFromMatrix { get; set; } = new List<CoordinationEndpoint>();
    }

    /// <summary>
    /// One page of clash tests. Its DefinitionHash must match the manifest's for the page to belong
    /// to the same resolution.
    /// </summary>
    public sealed class CoordinationMaterializationPage
    {
        [JsonProperty("profileId")]
        public string ProfileId { get; set; }

        [JsonProperty("profileRevision")]
        public long ProfileRevision { get; set; }

        [JsonProperty("definitionHash")]
        public string DefinitionHash { get; set; }

        /// <summary>
        /// Position of this page among PageCount pages.
        /// </summary>
        [JsonProperty("pageIndex")]
        public int PageIndex { get; set; }

        [JsonProperty("pageCount")]
        public int PageCount { get; set; }

        [JsonProperty("pageHash")]
        public string PageHash { get; set; }

        [JsonProperty("clashTests")]
        public List<CoordinationClashTestDefinition> ClashTests { get; set; } = new List<CoordinationClashTestDefinition>();
    }

    /// <summary>
    /// Progress of a definition page download, so a caller can show download progress.
    /// </summary>
    public sealed class CoordinationMaterializationDownloadProgress
    {
        /// <summary>
        /// Counts so far against totals. For example, 2 of 3 pages and 200 of 250 tests.
        /// </summary>
        public int PagesReceived { get; set; }
        public int PageCount { get; set; }
        public int TestsReceived { get; set; }
        public int TestCount { get; set; }
    }

    public sealed class ClashRulesLimitCheckResult
    {
        /// <summary>
        /// Limits the server reports for creating Matrix rules; the fields keep their defaults when
        /// the server leaves them out.
        /// </summary>
        [JsonProperty("canCreateMatrix")]
        public bool CanCreateMatrix { get; set; }

        [JsonProperty("ruleLimit")]
        public int RuleLimit { get; set; }

        [JsonProperty("hardRuleLimit")]
        public int HardRuleLimit { get; set; }

        [JsonProperty("maxEntryCount")]
        public int MaxEntryCount { get; set; }

        /// <summary>
        /// Which storage backs the feature on the server.
        /// </summary>
        [JsonProperty("ruleStorageKind")]
        public string RuleStorageKind { get; set; }

        /// <summary>
        /// True when the server can serve Matrix rules as pages.
        /// </summary>
        [JsonProperty("supportsPagedRules")]
        public bool SupportsPagedRules { get; set; }

        /// <summary>
        /// Only meaningful when SupportsPagedRules is true.
        /// </summary>
        [JsonProperty("rulePageSize")]
        public int RulePageSize { get; set; }

        /// <summary>
        /// Which revision of the Matrix-rules contract the server implements. Reads as 0 when
        /// the server omits the field.
        /// </summary>
        [JsonProperty("protocolVersion")]
        public int ProtocolVersion { get; set; }
    }
}
