/*
 * Request and response shapes for the server's coordination setups, their priority matrices and
 * the package that installs a setup's search sets and clash tests in the document, plus the text
 * shown when the server refuses a setup request. Profiles carry a long Revision, and the rescan
 * and matrix-selection requests send an ExpectedRevision alongside their changes. Describe turns
 * an HTTP status and response body into one user-facing sentence, preferring a message the server
 * sent. The matrix classes model matrices, their class-pair rules and their metadata updates.
 */
using System;
using System.Collections.Generic;
using LorleVan.Shared.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorleVan.Shared.Models
{
    /// <summary>A coordination setup on the server (coordination-model-profiles/{id}).</summary>
    public sealed class CoordinationModelProfile
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        /// <summary>
        /// Long counter that the rescan and matrix-selection requests echo back as
        /// ExpectedRevision.
        /// </summary>
        [JsonProperty("revision")] public long Revision { get; set; }
        [JsonProperty("defaultMatrixId")] public string DefaultMatrixId { get; set; }
        /// <summary>
        /// Null when the response carries no generation operation.
        /// </summary>
        [JsonProperty("matrixGeneration")] public MatrixGenerationOperation MatrixGeneration { get; set; }
    }

    public sealed class CreateCoordinationModelProfileRequest
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("projectId")] public string ProjectId { get; set; }
        [JsonProperty("federationIdentity")] public string FederationIdentity { get; set; }
        [JsonProperty("sources")] public List<CoordinationModelSourceDescriptor> Sources { get; set; } = new List<CoordinationModelSourceDescriptor>();
        /// <summary>Where each source's class and discipline are read; the server's search-set conditions name these properties.</summary>
        [JsonProperty("extractionMapping")] public MatrixExtractionMapping ExtractionMapping { get; set; }
        /// <summary>The scanned classes with their exact raw values per source, from which the server builds the search sets and matrix endpoints.</summary>
        [JsonProperty("classInventory")] public List<CoordinationClassInventoryEntry> ClassInventory { get; set; } = new List<CoordinationClassInventoryEntry>();
    }

    public sealed class RescanCoordinationModelProfileRequest
    {
        /// <summary>
        /// The profile revision the client last read, sent with the new sources and inventory.
        /// </summary>
        [JsonProperty("expectedRevision")] public long ExpectedRevision { get; set; }
        [JsonProperty("sources")] public List<CoordinationModelSourceDescriptor> Sources { get; set; } = new List<CoordinationModelSourceDescriptor>();
        [JsonProperty("extractionMapping")] public MatrixExtractionMapping ExtractionMapping { get; set; }
        [JsonProperty("classInventory")] public List<CoordinationClassInventoryEntry> ClassInventory { get; set; } = new List<CoordinationClassInventoryEntry>();
    }

    public sealed class SetCoordinationProfileMatrixRequest
    {
        [JsonProperty("matrixId")] public string MatrixId { get; set; }
        [JsonProperty("expectedRevision")] public long ExpectedRevision { get; set; }
    }

    public sealed class GenerateCoordinationProfileMatrixRequest
    {
        /// <summary>Kept across retries so the server can recognise a repeated request.</summary>
        [JsonProperty("requestId")] public string RequestId { get; set; }
        /// <summary>
        /// Asks the server to run generation as an operation, whose progress
        /// MatrixGenerationOperation reports.
        /// </summary>
        [JsonProperty("runAsOperation")] public bool RunAsOperation { get; set; }
    }

    /// <summary>
    /// The Status property has no StringEnumConverter, so Newtonsoft writes it as a number (Pending
    /// 0 through Cancelled 5); reordering these members changes the wire values.
    /// </summary>
    public enum MatrixGenerationOperationStatus { Pending, Running, Completed, ReviewRequired, Failed, Cancelled }

    public sealed class MatrixGenerationOperation
    {
        [JsonProperty("operationId")] public string OperationId { get; set; }
        [JsonProperty("status")] public MatrixGenerationOperationStatus Status { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
        /// <summary>
        /// Nullable: an operation that reports no progress reads as null, not 0.
        /// </summary>
        [JsonProperty("progress")] public double? Progress { get; set; }
    }

    public sealed class CancelMatrixGenerationRequest
    {
        [JsonProperty("operationId")] public string OperationId { get; set; }
    }

    public sealed class CoordinationInstallationReportRequest
    {
        /// <summary>
        /// Revision and hash identify which package was installed, together with the counts of
        /// tests and search sets created.
        /// </summary>
        [JsonProperty("profileRevision")] public long ProfileRevision { get; set; }
        [JsonProperty("definitionHash")] public string DefinitionHash { get; set; }
        [JsonProperty("installedTests")] public int InstalledTests { get; set; }
        [JsonProperty("installedSearchSets")] public int InstalledSearchSets { get; set; }
    }

    /// <summary>Everything needed to install a coordination setup in the document.</summary>
    public sealed class CoordinationMaterializationPackage
    {
        [JsonProperty("profileId")] public string ProfileId { get; set; }
        [JsonProperty("profileRevision")] public long ProfileRevision { get; set; }
        [JsonProperty("matrixId")] public string MatrixId { get; set; }
        [JsonProperty("matrixUpdatedAt")] public DateTimeOffset MatrixUpdatedAt { get; set; }
        [JsonProperty("definitionHash")] public string DefinitionHash { get; set; }
        [JsonProperty("searchSets")] public List<CoordinationSearchSetDefinition> SearchSets { get; set; } = new List<CoordinationSearchSetDefinition>();
        [JsonProperty("clashTests")] public List<CoordinationClashTestDefinition> ClashTests { get; set; } = new List<CoordinationClashTestDefinition>();
        [JsonProperty("warnings")] public List<string> Warnings { get; set; } = new List<string>();
        [JsonProperty("skippedRules")] public List<CoordinationSkippedRule> SkippedRules { get; set; } = new List<CoordinationSkippedRule>();
        /// <summary>
        /// The two lists give the mismatches in each direction between the matrix's endpoints and
        /// the model's; both start empty.
        /// </summary>
        [JsonProperty("matrixEndpointsAbsentFromModel")] public List<CoordinationEndpoint> MatrixEndpointsAbsentFromModel { get; set; } = new List<CoordinationEndpoint>();
        [JsonProperty("modelEndpointsAbsentFromMatrix")] public List<CoordinationEndpoint> ModelEndpointsAbsentFromMatrix { get; set; } = new List<CoordinationEndpoint>();
    }

    public sealed class CoordinationModelSourceDescriptor
    {
        [JsonProperty("sourceId")] public string SourceId { get; set; }
        [JsonProperty("displayName")] public string DisplayName { get; set; }
        [JsonProperty("relativePath")] public string RelativePath { get; set; }
        /// <summary>
        /// Size and modification time are nullable, so a source whose file facts are unknown still
        /// serialises.
        /// </summary>
        [JsonProperty("sizeBytes")] public long? SizeBytes { get; set; }
        [JsonProperty("modifiedAt")] public DateTimeOffset? ModifiedAt { get; set; }
        [JsonProperty("fingerprint")] public string Fingerprint { get; set; }
    }

    public enum ClashDetectionType { Hard, HardConservative, Clearance, Duplicates }

    /// <summary>Turns a refused coordination-setup request into the text shown to the user.</summary>
    public static class CoordinationSetupFailure
    {
        /// <summary>
        /// The message comes from the response body when one can be read, otherwise from the status
        /// code.
        /// </summary>
        public static string Describe(int status, string body)
        {
            string detail = null;
            try
            {
                // A null body becomes "", which JObject.Parse rejects with a JsonReaderException,
                // a JsonException, so the catch below leaves detail null.
                var json = JObject.Parse(body ?? "");
                // Keys are tried in the order detail, message, title, error; the first present key
                // supplies the text.
                detail = (string)(json["detail"] ?? json["message"] ?? json["title"] ?? json["error"]);
            }
            catch (JsonException) { }
            // Whitespace-only text falls through to the status message; usable text is trimmed.
            if (!string.IsNullOrWhiteSpace(detail)) return detail.Trim();
            switch (status)
            {
                case 400: return "The server refused the coordination setup as invalid. Review the setup and try again.";
                // 401 and 403 share one message.
                case 401:
                case 403: return "Your account may not change this coordination setup. Sign in again or ask an administrator.";
                case 404: return "The coordination setup no longer exists on the server. Refresh the list.";
                case 409:
                case 412: return "The coordination setup changed on the server. Refresh before trying again.";
                default:
                    // Example: status 502 with an empty body gives "…request (HTTP 502). Try again
                    // later."; status 418 gives "The coordination setup request failed (HTTP
                    // 418).".
                    return status >= 500
                        ? "The server could not complete the coordination setup request (HTTP " + status + "). Try again later."
                        : "The coordination setup request failed (HTTP " + status + ").";
            }
        }
    }

    /// <summary>A clash priority-assignment matrix (clash-matrices).</summary>
    public sealed class ClashPriorityAssignmentMatrix
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("rules")] public List<ClashRule> Rules { get; set; } = new List<ClashRule>();
        /// <summary>
        /// Shows Name, or Id when Name is null; an empty Name is returned as it is.
        /// </summary>
        public override string ToString() => Name ?? Id;
    }

    public sealed class ClashRule
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("classA")] public string ClassA { get; set; }
        [JsonProperty("classB")] public string ClassB { get; set; }
        /// <summary>
        /// Priority and status are plain strings here, not the ClashPriority or ClashStatus enums.
        /// </summary>
        [JsonProperty("priority")] public string Priority { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
    }

    /// <summary>
    /// Same fields as ClashRule without Id.
    /// </summary>
    public sealed class ClashRuleCreateDto
    {
        [JsonProperty("classA")] public string ClassA { get; set; }
        [JsonProperty("classB")] public string ClassB { get; set; }
        [JsonProperty("priority")] public string Priority { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
    }

    public sealed class ClashMatrixMetadataUpdateDto
    {
        /// <summary>
        /// No NullValueHandling setting, so a null name or description is sent as JSON null rather
        /// than left out, unlike UpdateNavClashDto.
        /// </summary>
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
    }

    public sealed class MatrixUniqueClassesResponse
    {
        [JsonProperty("matrixId")] public string MatrixId { get; set; }
        /// <summary>
        /// Starts empty, so a response without classes reads as an empty list rather than null.
        /// </summary>
        [JsonProperty("classes")] public List<string> Classes { get; set; } = new List<string>();
    }
}
