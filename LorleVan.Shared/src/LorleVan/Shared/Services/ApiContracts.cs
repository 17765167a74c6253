using System;
using System.Threading;
using System.Threading.Tasks;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Models;
using Newtonsoft.Json.Linq;

namespace LorleVan.Shared.Services
{
    /// <summary>The model-source mapping routes of the web API, as the mapping service uses them.</summary>
    public interface IModelSourceMappingsApi
    {
        Task<ModelSourceMappingCapabilities> GetCapabilitiesAsync(CancellationToken ct);
        Task<ModelSourceMappingSet> ReadAsync(ModelSourceMappingScope scope, CancellationToken ct);
        Task<ModelSourceMappingSet> SaveAsync(ModelSourceMappingScope scope, SaveModelSourceMappingsRequest request, string expectedETag, CancellationToken ct);
    }

    /// <summary>How a mapping refresh or save ended.</summary>
    public enum ModelSourceMappingOperationState { Ready, Offline, Conflict, Unsupported, Failed }

    /// <summary>The explicit cloud-matrix choice of a prepared publication.</summary>
    public interface IPreparedMatrixClient
    {
        Task<PreparedMatrixAssignment> ReadAsync(string setId, CancellationToken ct);
        Task ValidateAsync(string matrixId, string existingSetId, string projectId, CancellationToken ct);
        /// <summary>Assigns <paramref name="matrixId"/>, or removes the assignment when it is null.</summary>
        Task<PreparedMatrixAssignment> ApplyAsync(string setId, string matrixId, string expectedRevision, CancellationToken ct);
        /// <summary>Returns the analysis status ("Queued", "Completed", …).</summary>
        Task<string> EnqueueAnalysisAsync(string setId, string requestKey, string expectedRevision, CancellationToken ct);
    }

    public sealed class PreparedMatrixAssignment
    {
        public int ProtocolVersion { get; set; }
        public string MatrixId { get; set; }
        public bool Explicit { get; set; }
        public string Revision { get; set; }
    }

    /// <summary>How the shared startup sign-in ended, as the login view needs to know it.</summary>
    public sealed class SessionStartupOutcome
    {
        /// <summary>A newer attempt (or a sign-out) replaced this one; its caller stops quietly.</summary>
        public bool IsSuperseded { get; set; }
        public bool IsLoggedIn { get; set; }
        public bool RequiresMfa { get; set; }
        public string ChallengeToken { get; set; }
        /// <summary>An automatic sign-in was tried and failed, so the user is asked to sign in by hand.</summary>
        public bool ShouldInviteManualSignIn { get; set; }
    }

    /// <summary>Generates clash titles (cloud or on-device).</summary>
    public interface IClashTitleProvider
    {
        string Description { get; }
        int MaxParallelism { get; }
        System.Threading.Tasks.Task<TitleResult> GetTitleAsync(ClashTitleRequest request, System.Threading.CancellationToken cancellationToken);
    }

    /// <summary>What the title history knows about a clash before it is renamed.</summary>
    public sealed class TitleHistorySnapshot
    {
        public bool HasPriorRecord { get; set; }
        public string OriginalTitle { get; set; }
    }

    /// <summary>One clash (or group) to title.</summary>
    public sealed class ClashTitleRequest
    {
        public bool IsClashStatusNew { get; set; }
        public bool NewClashOnly { get; set; }
        public ClashModel ClashData { get; set; }
        public string OriginalClashTitle { get; set; }
        public string ClashTestName { get; set; }
        public string NamingStandard { get; set; }
        public string NamingStructure { get; set; }
        public Guid Guid { get; set; }
        public UpdatePreviouslyByOption UpdatePreviouslyByOption { get; set; }
        public bool IncludeOriginalClashTitle { get; set; }
        public bool IncludeClashTestName { get; set; }
        public bool IsGroup { get; set; }
        public string TargetLanguage { get; set; }
        public string NavisworksFileName { get; set; }
    }

    /// <summary>Reads organization settings returned by GET organizations/{id}.</summary>
    public static class OrgSettingsParsing
    {
        /// <summary>
        /// The organization's "mark clashes reviewed automatically" switch: autoMarkReviewed at the top
        /// level or under settings. Null when the answer does not say (or is not JSON).
        /// </summary>
        public static bool? ParseOrgAutoMark(string json)
        {
            try
            {
                var org = JObject.Parse(json ?? "");
                var value = org.GetValue("autoMarkReviewed", StringComparison.OrdinalIgnoreCase)
                    ?? (org.GetValue("settings", StringComparison.OrdinalIgnoreCase) as JObject)?.GetValue("autoMarkReviewed", StringComparison.OrdinalIgnoreCase);
                return value != null && value.Type == JTokenType.Boolean ? (bool)value : (bool?)null;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return null;
            }
        }
    }
}
