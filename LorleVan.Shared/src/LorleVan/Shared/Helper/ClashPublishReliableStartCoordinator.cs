using System;
using System.Threading;
using System.Threading.Tasks;
using IxlaZo.Shared;

namespace LorleVan.Shared.Helper
{
    /// <summary>
    /// Starts a clash-set creation so that it happens at most once: a submission whose result is
    /// unknown is looked up by its request key before it is sent again under the same key.
    /// </summary>
    public sealed class ClashPublishReliableStartCoordinator
    {
        private const int MaxResubmissions = 2;
        private readonly TimeSpan _retryDelay;

        public ClashPublishReliableStartCoordinator(TimeSpan? retryDelay = null)
        {
            _retryDelay = retryDelay ?? TimeSpan.FromSeconds(2);
        }

        public async Task<ClashPublishStartOutcome> StartAsync(
            Guid requestKey,
            ClashPublishCapabilities capabilities,
            Func<Guid, CancellationToken, Task<ClashPublishStartOutcome>> submit,
            Func<Guid, CancellationToken, Task<ClashPublishStartOutcome>> lookup,
            CancellationToken ct)
        {
            var outcome = await submit(requestKey, ct).ConfigureAwait(false);
            // An older server cannot look a request up, so an unknown result stays unknown.
            if (capabilities?.SupportsIdempotentCreation != true) return outcome;
            for (int attempt = 1; outcome.Ambiguous && attempt <= MaxResubmissions; attempt++)
            {
                await Task.Delay(TimeSpan.FromTicks(_retryDelay.Ticks * attempt), ct).ConfigureAwait(false);
                // A lookup that fails says nothing of what the server stored, so the request is not
                // sent again and its result stays unknown.
                ClashPublishStartOutcome recovered;
                try { recovered = await lookup(requestKey, ct).ConfigureAwait(false); }
                catch (Exception) when (!ct.IsCancellationRequested) { return outcome; }
                if (recovered != null) return recovered;
                // The server holds nothing under the key, so sending it again cannot create a second set.
                outcome = await submit(requestKey, ct).ConfigureAwait(false);
            }
            return outcome;
        }
    }
}
