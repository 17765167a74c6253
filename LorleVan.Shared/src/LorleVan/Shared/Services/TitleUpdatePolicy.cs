using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Localization;

namespace LorleVan.Shared.Services
{
    /// <summary>The rules deciding which clashes get a new title and when a title may be written or restored.</summary>
    public static class TitleUpdatePolicy
    {
        /// <summary>
        /// A clash renamed before is skipped unless the run includes previously updated clashes
        /// (its own, the clash set's) or ignores the history.
        /// </summary>
        public static bool SkipAsPreviouslyUpdated(UpdatePreviouslyByOption option, bool hasPriorRecord) =>
            hasPriorRecord && option != UpdatePreviouslyByOption.Own && option != UpdatePreviouslyByOption.ByMe
            && option != UpdatePreviouslyByOption.ClashSet && option != UpdatePreviouslyByOption.Ignore;

        /// <summary>Groups have no description field, so description output cannot target them.</summary>
        public static bool GroupHasNoTargetField(UpdateClashOption option) => option == UpdateClashOption.ByDescription;

        /// <summary>A title is written only once, over the staged title still in place, and never empty.</summary>
        public static bool CanApplyTitle(string stagedTitle, string currentTitle, string proposedTitle, bool alreadyApplied) =>
            !alreadyApplied && !string.IsNullOrWhiteSpace(proposedTitle)
            && string.Equals(stagedTitle ?? string.Empty, currentTitle ?? string.Empty, StringComparison.Ordinal);

        /// <summary>Only a committed title still standing unchanged is put back.</summary>
        public static bool CanRestoreTitle(TitleApplyRowOutcome outcome, string currentTitle) =>
            outcome != null && outcome.Applied && string.Equals(outcome.WrittenTitle, currentTitle, StringComparison.Ordinal);

        /// <summary>Throws OperationCanceledException when the token is cancelled or the gate refuses.</summary>
        public static async Task EnsureContinuationAllowedAsync(Func<Task<bool>> continuationAllowed, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (continuationAllowed != null && !await continuationAllowed())
                throw new OperationCanceledException("The run can no longer continue: the account or document context changed.", token);
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Skips a clash that is not new when only new clashes are wanted, then one renamed before
        /// (when history is given), and otherwise generates from the first recorded original title.
        /// </summary>
        public static async Task<TitleResult> GenerateEligibleAsync(ClashTitleRequest request, Func<Task<TitleHistorySnapshot>> history,
            Func<string, Task<TitleResult>> generate, CancellationToken token)
        {
            if (request.NewClashOnly && !request.IsClashStatusNew)
                return TitleResult.Skip(LocalizationHelper.GetString("TitleReview_SkipNotNew"));
            string original = request.OriginalClashTitle;
            if (history != null)
            {
                var snapshot = await history() ?? throw new InvalidOperationException("The title history is unavailable.");
                if (SkipAsPreviouslyUpdated(request.UpdatePreviouslyByOption, snapshot.HasPriorRecord))
                    return TitleResult.Skip(LocalizationHelper.GetString("TitleReview_SkipPreviouslyUpdated"));
                original = snapshot.OriginalTitle ?? original;
            }
            token.ThrowIfCancellationRequested();
            return await generate(original);
        }
    }

    public static class TitlePrefixFormatter
    {
        /// <summary>
        /// Puts the clash test name and the original title in front of the new title when the
        /// request asks for them: "Test - Original - Title".
        /// </summary>
        public static string Format(ClashTitleRequest request, string title, string originalTitle)
        {
            if (string.IsNullOrWhiteSpace(title)) return title;
            var parts = new List<string>();
            if (request.IncludeClashTestName && !string.IsNullOrWhiteSpace(request.ClashTestName)) parts.Add(request.ClashTestName.Trim());
            if (request.IncludeOriginalClashTitle && !string.IsNullOrWhiteSpace(originalTitle)) parts.Add(originalTitle.Trim());
            parts.Add(title.Trim());
            return string.Join(" - ", parts);
        }
    }
}
