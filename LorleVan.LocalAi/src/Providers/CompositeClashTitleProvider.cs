using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using LorleVan.Shared.Services;
using LorleVan.Shared.Settings;
using NLog;

namespace LorleVan.LocalAi.Providers
{
    /// <summary>
    /// Decorator that attempts a local provider first and falls back to the server
    /// provider on failure, but only if the user's subscription tier justifies it.
    ///
    /// Outcomes:
    ///  • Local returns Ok  → return result unchanged.
    ///  • Local returns Skip → return Skip unchanged. Skip means "don't rename this row" — not a
    ///    failure to recover from.
    ///  • Local returns Fail AND fallback is enabled AND the user has the Workflow tier
    ///    → call server provider.
    ///  • Otherwise return local's Fail result unchanged.
    ///
    /// Telemetry log line:
    ///   clash_title_event mode=&lt;local|fallback&gt; model=&lt;id&gt; latency_ms=N outcome=&lt;success|fail|fallback|skip&gt; tier=&lt;tier&gt;
    /// </summary>
    public class CompositeClashTitleProvider : IClashTitleProvider, ITitleHistoryProvider
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly IClashTitleProvider _primary;
        private readonly IClashTitleProvider _fallback;
        private readonly Func<SubscriptionTier> _tierProvider;

        public int FallbackCount { get; private set; }

        public CompositeClashTitleProvider(
            IClashTitleProvider primary,
            IClashTitleProvider fallback,
            Func<SubscriptionTier> tierProvider)
        {
            _primary = primary ?? throw new ArgumentNullException(nameof(primary));
            _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
            // A null tier function falls back to the settings-backed resolver instead of throwing.
            _tierProvider = tierProvider ?? SubscriptionTierResolver.Resolve;
        }

        public string Description
        {
            get { return string.Format(LorleVan.Shared.Localization.LocalizationHelper.GetString("Provider_CloudFallbackSuffix"), _primary.Description); }
        }

        public int MaxParallelism
        {
            get { return _primary.MaxParallelism; }
        }
        public Task<TitleHistorySnapshot> GetHistoryAsync(Guid guid)
        {
            // History lookup always goes to the primary; a fallback cannot answer it, so a primary
            // without history support throws.
            if (_primary is ITitleHistoryProvider history)
                return history.GetHistoryAsync(guid);

            throw new InvalidOperationException("The primary provider cannot verify title history.");
        }


        public async Task<TitleResult> GetTitleAsync(ClashTitleRequest request, CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();
            TitleResult localResult;
            try
            {
                // Cancellation is rethrown so the batch stops, while any other throw is turned
                // into a non-retryable Fail.
                localResult = await _primary.GetTitleAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Primary blew up outright (sidecar crashed, etc.). Local Fail-equivalent.
                Logger.Warn(ex, "Primary provider threw for {Guid}", request.Guid);
                localResult = TitleResult.Fail(ex.Message, retryable: false);
            }

            if (localResult.Outcome == TitleOutcome.Ok)
            {
                LogTelemetry(request, "local", sw.ElapsedMilliseconds, "success");
                return localResult;
            }

            // Skip, and Fail without fallback permission, return local's result. Only a Fail can
            // reach the server.
            if (localResult.Outcome != TitleOutcome.Fail || !ShouldFallback())
            {
                LogTelemetry(request, "local", sw.ElapsedMilliseconds,
                    localResult.Outcome == TitleOutcome.Skip ? "skip" : "fail");
                return localResult;
            }

            try
            {
                var fallbackResult = await _fallback.GetTitleAsync(request, cancellationToken).ConfigureAwait(false);
                // Counts only fallbacks that produced a title; failed fallback calls are logged
                // but not counted.
                if (fallbackResult.Outcome == TitleOutcome.Ok) FallbackCount++;
                // Latency here covers both the local attempt and the fallback call.
                LogTelemetry(request, "fallback", sw.ElapsedMilliseconds,
                    fallbackResult.Outcome == TitleOutcome.Ok ? "fallback" : "fail");
                return fallbackResult;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Fallback provider threw for {Guid}", request.Guid);
                LogTelemetry(request, "fallback", sw.ElapsedMilliseconds, "fail");
                return TitleResult.Fail(ex.Message, retryable: false);
            }
        }

        private bool ShouldFallback()
        {
            // The setting is re-read on every call, so turning fallback off takes effect without
            // rebuilding the provider.
            if (!LocalAiSettings.AutoFallbackToServer) return false;
            // Tier is sourced from settings (cached via SubscriptionTierResolver), so no
            // status fetch per call. Only the Workflow tier allows the cloud fallback.
            return _tierProvider() == SubscriptionTier.Workflow;
        }

        private static void LogTelemetry(ClashTitleRequest request, string mode, long latencyMs, string outcome)
        {
            // Format: clash_title_event mode= model= latency_ms= outcome= tier= guid=
            Logger.Info(
                "clash_title_event mode={Mode} model={Model} latency_ms={Latency} outcome={Outcome} tier={Tier} guid={Guid}",
                mode,
                LocalAiSettings.SelectedLocalModelId ?? "(none)",
                latencyMs,
                outcome,
                SubscriptionTierResolver.Resolve(),
                request.Guid);
        }
    }
}
