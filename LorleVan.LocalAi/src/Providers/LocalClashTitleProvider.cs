/*
 * Generates a clash title with a local model served by the sidecar process. GetTitleAsync applies
 * the new-clash filter, reads the audit history through GetHistoryAsync, and tries a model-free
 * "basic" shortcut. Otherwise it resolves the model file, starts the sidecar, and sends the prompt
 * through a chat client that is cached per sidecar base URL. The English output is sanitized and
 * optionally translated before TitlePrefixFormatter builds the response. Every failure path in the
 * method returns a non-retryable Fail and records its message in LastError; the provider also
 * keeps the chat client and its base URL between calls.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorleVan.LocalAi.Models;
using LorleVan.LocalAi.Sidecar;
using LorleVan.LocalAi.Storage;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Services;
using LorleVan.Shared.Settings;

namespace LorleVan.LocalAi.Providers
{
    /// <summary>
    /// When a batch model id is given, the provider is pinned to that model and never reads the
    /// selected model from settings for path resolution or its description.
    /// </summary>
    public class LocalClashTitleProvider : IClashTitleProvider, ITitleHistoryProvider, LorleVan.Shared.Services.ILocalBatchTitleProvider
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly LlamaSidecarManager _sidecar;
        private readonly ModelManager _modelManager;
        private readonly ModificationRepository _audit;
        /// <summary>
        /// Both batch fields are null in settings-driven mode; in batch mode the path is resolved
        /// once here and only its existence is rechecked later.
        /// </summary>
        private readonly string _batchModelId;
        private readonly string _batchModelPath;
        /// <summary>
        /// Cached client plus the base URL it was built for; GetChatClient replaces the pair when
        /// the sidecar's BaseUrl changes.
        /// </summary>
        private OpenAiChatClient _chatClient;
        private string _activeBaseUrl;

        public LocalClashTitleProvider(
            LlamaSidecarManager sidecar,
            ModelManager modelManager,
            ModificationRepository audit,
            string batchModelId = null)
        {
            _sidecar = sidecar ?? throw new ArgumentNullException(nameof(sidecar));
            _modelManager = modelManager ?? throw new ArgumentNullException(nameof(modelManager));
            _audit = audit ?? throw new ArgumentNullException(nameof(audit));
            _batchModelId = batchModelId;
            // A batch model that is not on disk fails construction, so a batch cannot start with a
            // model it cannot load.
            if (batchModelId != null)
            {
                string path;
                if (!ModelManager.TryGetModelPathFromDisk(batchModelId, out path))
                {
                    throw new InvalidOperationException("The selected batch model is not downloaded.");
                }

                _batchModelPath = path;
            }
        }

        public string BatchModelId
        {
            get { return _batchModelId; }
        }
        public string Description
        {
            get
            {
                var modelId = _batchModelId ?? LocalAiSettings.SelectedLocalModelId;
                if (!string.IsNullOrEmpty(modelId))
                    return string.Format(LocalizationHelper.GetString("Provider_LocalAi_WithModel"), modelId);
                return LocalizationHelper.GetString("Provider_LocalAi");
            }
        }

        public int MaxParallelism
        {
            get
            {
                // Falls back to 1 slot when no model id is set, no path resolves, or anything
                // throws. Otherwise the path is taken from the pinned batch path, then the
                // manager's in-memory lookup, then disk.
                try
                {
                    var modelId = _batchModelId ?? LocalAiSettings.SelectedLocalModelId;
                    if (string.IsNullOrEmpty(modelId)) return 1;
                    var path = _batchModelPath;
                    if (path == null)
                    {
                        // The empty branch is intentional: TryGetModelPath has already filled path
                        // through its out parameter.
                        if (_modelManager.TryGetModelPath(modelId, out path)) { /* in-memory cache wins */ }
                        else if (!ModelManager.TryGetModelPathFromDisk(modelId, out path)) return 1;
                    }
                    return string.IsNullOrEmpty(path) ? 1 : SidecarTuner.CalculateParallelSlots(path);
                }
                catch { return 1; }
            }
        }

        public string LastError { get; private set; }

        public async Task<TitleResult> GetTitleAsync(ClashTitleRequest request, CancellationToken cancellationToken)
        {
            // Runs before the try block, so filtered rows skip without an audit query or a
            // LastError reset.
            if (request.NewClashOnly && !request.IsClashStatusNew)
                return TitleResult.Skip(LocalizationHelper.GetString("TitleReview_SkipNotNew"));

            try
            {
                // Clear before each attempt — the batcher reads it right after a Fail to build
                // the error banner; leaving it set from an older attempt would mislabel this one.
                LastError = null;
                // Consult the title history once: resolve the real original Clash title and the
                // "already updated" skip. FormatResponse only needs request.OriginalClashTitle
                // as a fallback.
                var history = await GetHistoryAsync(request.Guid).ConfigureAwait(false);
                // The history check comes before the basic shortcut, so a previously updated row
                // is skipped even when it needs no model.
                if (TitleUpdatePolicy.SkipAsPreviouslyUpdated(request.UpdatePreviouslyByOption, history.HasPriorRecord))
                    return TitleResult.Skip(LocalizationHelper.GetString("TitleReview_SkipPreviouslyUpdated"));
                // The audit's first non-empty original title takes precedence; the request's own
                // value is used only when the audit has none.
                var originalClashTitle = history.OriginalTitle ?? request.OriginalClashTitle;

                // Shortcut: Basic naming + exactly two items → "Item1 vs. Item2", no model needed.
                if (TryBasicShortcut(request, out var basicTitle))
                    return TitleResult.Ok(FormatResponse(request, basicTitle, originalClashTitle));

                // Null means no model id is set, or the resolved file is missing or unknown to the
                // model manager.
                var modelPath = await ResolveModelPathAsync(cancellationToken).ConfigureAwait(false);
                if (modelPath == null)
                {
                    // Almost always the user hasn't picked a model yet — say so plainly.
                    Logger.Warn("No local model selected or downloaded; cannot run local title generation");
                    LastError = LocalizationHelper.GetString("LocalAi_NoModelSelected");
                    return TitleResult.Fail(LastError, retryable: false);
                }

                // GetChatClient reads the sidecar's BaseUrl after this call; an empty BaseUrl
                // yields null and the Fail below.
                await _sidecar.EnsureRunningAsync(modelPath, cancellationToken).ConfigureAwait(false);
                var chatClient = GetChatClient();
                if (chatClient == null)
                {
                    // A non-retryable Fail (same reasoning as NoModelSelected) — the batch must
                    // stop here rather than re-invoking an unreachable endpoint for every row.
                    LastError = LocalizationHelper.GetString("LocalAi_SidecarUnreachable");
                    return TitleResult.Fail(LastError, retryable: false);
                }

                var messages = PromptTemplates.BuildMessages(request);
                Logger.Debug("Local title generation {Guid} targetLanguage='{Lang}'", request.Guid, request.TargetLanguage ?? "(null)");

                // Generation uses temperature 1.0, while the translation pass further down uses
                // 0.3.
                var rawTitle = await chatClient.CompleteAsync(messages, temperature: 1.0, cancellationToken).ConfigureAwait(false);
                Logger.Debug("Local model EN raw {Guid}: {Raw}", request.Guid, rawTitle);

                var aiTitle = TitleOutputSanitizer.Clean(rawTitle, request.NamingStructure);
                if (string.IsNullOrEmpty(aiTitle))
                {
                    Logger.Warn("Local model returned empty English title for {Guid}", request.Guid);
                    LastError = LocalizationHelper.GetString("LocalAi_EmptyTitle");
                    return TitleResult.Fail(LastError, retryable: false);
                }

                // Marks the sidecar as used after a successful completion; the factory sets the
                // sidecar's idle timeout from settings.
                _sidecar.TouchIdle();

                // For non-English target languages, reuse the same in-RAM model to translate.
                // An empty translation is non-fatal: we fall back to the English title.
                string finalTitle = aiTitle;
                // English targets return the sanitized title as is, with no second completion.
                if (!PromptTemplates.IsEnglishCode(request.TargetLanguage))
                {
                    var translationMessages = PromptTemplates.BuildTranslationMessages(aiTitle, request.TargetLanguage);
                    var translatedRaw = await chatClient
                        .CompleteAsync(translationMessages, temperature: 0.3, cancellationToken)
                        .ConfigureAwait(false);
                    Logger.Debug("Local model translated raw {Guid} ({Lang}): {Raw}", request.Guid, request.TargetLanguage, translatedRaw);
                    // The translation pass may produce the same bad shapes the original did —
                    // clean it too.
                    var translatedTitle = TitleOutputSanitizer.Clean(translatedRaw, request.NamingStructure);
                    if (!string.IsNullOrEmpty(translatedTitle))
                    {
                        finalTitle = translatedTitle;
                    }
                    else
                    {
                        Logger.Warn("Translation returned empty for {Guid} target='{Lang}', falling back to English", request.Guid, request.TargetLanguage);
                    }
                    _sidecar.TouchIdle();
                }

                return TitleResult.Ok(FormatResponse(request, finalTitle, originalClashTitle));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is returned as an ordinary Fail carrying the localized cancelled
                // message rather than rethrown.
                LastError = LocalizationHelper.GetString("TitleReview_Cancelled");
                return TitleResult.Fail(LastError, retryable: false);
            }
            catch (System.IO.FileNotFoundException ex)
            {
                // A FileNotFoundException thrown anywhere in the try block is reported to the user
                // as a missing sidecar binary.
                Logger.Error(ex, "Local title generation failed for {Guid} — sidecar binary missing", request.Guid);
                LastError = LocalizationHelper.GetFormattedString("LocalAi_SidecarBinaryMissing", ex.Message);
                return TitleResult.Fail(LastError, retryable: false);
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                // Connection-level failure. Surface ex.Message rather than a generic "failed"
                // string so the user sees the actual cause.
                Logger.Error(ex, "Local title generation failed for {Guid} — HTTP error: {Detail}", request.Guid, BuildExceptionChain(ex));
                // The user sees only the outer message, while the log gets the full inner chain
                // from BuildExceptionChain.
                LastError = ex.Message;
                return TitleResult.Fail(LastError, retryable: false);
            }
            catch (System.TimeoutException ex)
            {
                Logger.Error(ex, "Local title generation failed for {Guid} — timeout", request.Guid);
                LastError = LocalizationHelper.GetFormattedString("LocalAi_TimedOut", ex.Message);
                return TitleResult.Fail(LastError, retryable: false);
            }
            catch (Exception ex)
            {
                // Any other failure: report as non-retryable, perhaps the prompt was bad,
                // or the model is too large for this machine. The user must intervene.
                Logger.Error(ex, "Local title generation failed for {Guid}: {ExType}", request.Guid, ex.GetType().Name);
                // The catch-all reports both the exception type name and its message in the
                // localized text.
                LastError = LocalizationHelper.GetFormattedString("LocalAi_GenerationFailed", ex.GetType().Name, ex.Message);
                return TitleResult.Fail(LastError, retryable: false);
            }
        }

        /// <summary>
        /// Walks <see cref="Exception.InnerException"/> and emits a compact "Type: msg → Type: msg"
        /// string for the log. Diagnoses cases where the user-facing message gets masked by
        /// a less-informative outer wrapper (e.g. HttpClient hiding the DNS/connection cause).
        /// </summary>
        private static string BuildExceptionChain(Exception ex)
        {
            // Example: an HttpRequestException wrapping a SocketException gives
            // "HttpRequestException: a → SocketException: b", outermost first.
            var parts = new System.Collections.Generic.List<string>();
            var cur = ex;
            while (cur != null)
            {
                parts.Add(cur.GetType().Name + ": " + cur.Message);
                cur = cur.InnerException;
            }
            return string.Join(" → ", parts);
        }

        private static bool TryBasicShortcut(ClashTitleRequest request, out string title)
        {
            title = null;
            if (string.IsNullOrEmpty(request.NamingStandard)) return false;
            // The match is a case-insensitive substring, so "Basic", "BASIC v2" or "basic-short"
            // all qualify.
            if (!request.NamingStandard.ToLowerInvariant().Contains("basic")) return false;

            var items = request.ClashData?.ClashModelItems;
            // Only exactly two items qualify; one item or three fall through to the model.
            if (items == null || items.Count != 2) return false;
            var firstName = items[0]?.Name;
            var secondName = items[1]?.Name;
            // Both names must be non-empty, for example "Duct" and "Beam" give "Duct vs. Beam".
            if (string.IsNullOrEmpty(firstName) || string.IsNullOrEmpty(secondName)) return false;

            title = firstName + " vs. " + secondName;
            return true;
        }

        private async Task<string> ResolveModelPathAsync(CancellationToken cancellationToken)
        {
            var modelId = _batchModelId ?? LocalAiSettings.SelectedLocalModelId;
            if (string.IsNullOrEmpty(modelId)) return null;

            // In batch mode the model manager is bypassed entirely; if the pinned file has since
            // been deleted, the method returns null.
            if (_batchModelId != null)
                return System.IO.File.Exists(_batchModelPath) ? _batchModelPath : null;

            // The result is discarded; the call is awaited only before the manager's path lookup
            // below.
            await _modelManager.GetAvailableModelsAsync(cancellationToken).ConfigureAwait(false);
            string path;
            return _modelManager.TryGetModelPath(modelId, out path) ? path : null;
        }

        private OpenAiChatClient GetChatClient()
        {
            var baseUrl = _sidecar.BaseUrl;
            if (string.IsNullOrEmpty(baseUrl))
                return null;
            // Comparison is ordinal, so any change in the URL string, including a different port,
            // builds a new client.
            if (_chatClient == null || !string.Equals(_activeBaseUrl, baseUrl, StringComparison.Ordinal))
            {
                _chatClient = new OpenAiChatClient(baseUrl, null);
                _activeBaseUrl = baseUrl;
            }
            return _chatClient;
        }

        /// <summary>
        /// Thin shim around the shared <see cref="TitlePrefixFormatter"/>.
        /// </summary>
        private static string FormatResponse(ClashTitleRequest request, string aiTitle, string originalClashTitle)
        {
            return TitlePrefixFormatter.Format(request, aiTitle, originalClashTitle);
        }

        public async Task<TitleHistorySnapshot> GetHistoryAsync(System.Guid guid)
        {
            // A null query result throws; the exception is caught by GetTitleAsync's catch-all
            // when called from there.
            var history = await _audit.GetForGuidAsync(guid.ToString()).ConfigureAwait(false);
            if (history == null)
                throw new InvalidOperationException("The title audit query returned no result.");
            // HasPriorRecord is true for any audit record at all; OriginalTitle is the first
            // record with a non-empty original title, or null.
            return new TitleHistorySnapshot
            {
                HasPriorRecord = history.Any(),
                OriginalTitle = history.FirstOrDefault(r => !string.IsNullOrEmpty(r.OriginalClashTitle))?.OriginalClashTitle
            };
        }
    }
}
