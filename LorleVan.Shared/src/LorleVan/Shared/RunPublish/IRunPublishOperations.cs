/*
 * Exposes each host-side step of a Run & Publish batch as an async, cancellable call. PublishAsync
 * takes the RunPublishCapture that CaptureAsync returned, so capture must come first.
 * IsDocumentCurrent is a synchronous property callers can read between steps.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LorleVan.Shared.RunPublish
{
    /// <summary>The steps of a Run &amp; Publish batch, in the order the batch takes them.</summary>
    public interface IRunPublishOperations
    {
        bool IsDocumentCurrent { get; }
        Task<IReadOnlyList<RunPublishTest>> LoadTestsAsync(CancellationToken ct);
        Task<RunPublishTest> RunTestAsync(Guid id, CancellationToken ct);
        Task<RunPublishStepResult> GroupTestAsync(Guid id, CancellationToken ct);
        Task<RunPublishTitleResult> UpdateTitlesAsync(IReadOnlyList<Guid> ids, CancellationToken ct);
        Task<RunPublishCapture> CaptureAsync(RunPublishDestination destination, CancellationToken ct);
        Task<RunPublishPublicationResult> PublishAsync(RunPublishDestination destination, RunPublishCapture capture, CancellationToken ct);
    }
}
