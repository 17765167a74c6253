/*
 * Defines a two-phase publication: CaptureAsync reads the requested tests into a payload, and
 * PublishAsync sends that payload for the same request. Both report stage messages through
 * progress. The submission callback hands over acceptance details, such as job id and status URI,
 * apart from the final outcome. RequestKey appears on both the request and the submission.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LorleVan.Shared.RunPublish
{
    /// <summary>Captures the selected clash tests of a document and publishes them to a web clash set.</summary>
    public interface IPreparedClashPublisher
    {
        Task<PreparedPublicationPayload> CaptureAsync(PreparedPublicationRequest request, CancellationToken ct, IProgress<PreparedPublicationProgress> progress);

        /// <summary><paramref name="submitted"/> is called as soon as the server has accepted (or may have accepted) the submission.</summary>
        Task<PreparedPublicationOutcome> PublishAsync(PreparedPublicationRequest request, PreparedPublicationPayload payload, CancellationToken ct,
            IProgress<PreparedPublicationProgress> progress, Action<PreparedPublicationSubmission> submitted);
    }

    /// <summary>
    /// The same request object goes to both CaptureAsync and PublishAsync.
    /// </summary>
    public sealed class PreparedPublicationRequest
    {
        public string DocumentIdentity { get; set; }
        public string OrganizationId { get; set; }
        public List<string> TestIds { get; set; } = new List<string>();
        public List<string> AdditionalTestIds { get; set; } = new List<string>();
        public string ExistingSetId { get; set; }
        public string Name { get; set; }
        public string ProjectId { get; set; }
        /// <summary>
        /// If left unset, this is Guid.Empty.
        /// </summary>
        public Guid RequestKey { get; set; }
        /// <summary>
        /// Nullable, so leaving it unset is a third state distinct from true and false.
        /// </summary>
        public bool? OverwriteWebGroups { get; set; }
        public bool PublishUnbound { get; set; }
        public bool IndependentMatrixSelection { get; set; }
        public string SelectedMatrixId { get; set; }
        public string MatrixChoiceMode { get; set; }
        public LorleVan.Shared.Services.PreparedContextSelection Context { get; set; }
    }

    public sealed class PreparedPublicationProgress
    {
        public string Stage { get; set; }
        public string Message { get; set; }
    }

    /// <summary>What was captured from the document for publication.</summary>
    public sealed class PreparedPublicationPayload
    {
        /// <summary>
        /// The payload exposes only a clash count here.
        /// </summary>
        public int ClashCount { get; set; }
    }

    /// <summary>What the server said about a submission: accepted, refused, or not known (ambiguous).</summary>
    public sealed class PreparedPublicationSubmission
    {
        public bool Accepted { get; set; }
        /// <summary>
        /// Kept separate from Accepted, so a submission can be unconfirmed without being refused.
        /// </summary>
        public bool Ambiguous { get; set; }
        public Guid RequestKey { get; set; }
        public string ClashSetId { get; set; }
        public string JobId { get; set; }
        public string StatusQueryGetUri { get; set; }
    }

    public sealed class PreparedPublicationOutcome
    {
        public string State { get; set; }
        /// <summary>
        /// These flags are stored apart from State; this class does not derive one from the other.
        /// </summary>
        public bool Completed { get; set; }
        public bool IngestionCompleted { get; set; }
        public bool NeedsMatrixRecovery { get; set; }
        public PreparedPublicationSubmission Submission { get; set; }
        public string Grid { get; set; }
        public string Locations { get; set; }
        public string Context { get; set; }
        public string Properties { get; set; }
        public string Viewpoints { get; set; }
        public string Matrix { get; set; }
        public string Analysis { get; set; }
        public string AnalysisState { get; set; }
        /// <summary>
        /// Starts empty, so warnings can be appended without a null check.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
        public string Error { get; set; }
    }
}
