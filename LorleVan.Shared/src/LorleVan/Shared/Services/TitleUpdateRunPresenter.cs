/*
 * Holds the Clash Manager panel's choices for one title update run, decides whether generation may
 * start, and freezes the choices into a snapshot. The host fills a TitleUpdateRunInput, and
 * CanGenerate and HasAdvancedOptions read it. Build copies it into a TitleUpdateRunSnapshot whose
 * setters are internal, so code outside this assembly cannot change it afterwards.
 */
using System;
using IxlaZo.Shared.Models;

namespace LorleVan.Shared.Services
{
    /// <summary>UI-agnostic state for one Title Update run from the Clash Manager panel.</summary>
    public sealed class TitleUpdateRunInput
    {
        public string SelectedNaming { get; set; }
        public string SelectedNamingSample { get; set; }
        public string TargetLanguage { get; set; }
        public string DocumentPath { get; set; }
        public ClashTitleScope TitleScope { get; set; }
        public UpdateClashOption Output { get; set; }
        public bool NewClashesOnly { get; set; }
        public bool IncludePreviouslyUpdatedByMe { get; set; }
        public bool IncludeClashTitle { get; set; }
        public bool IncludeClashTestName { get; set; }
        public bool CloudFallback { get; set; }
        /// <summary>Host should set true when the run can proceed (ready + valid batch).</summary>
        public bool MappingReady { get; set; }
        public int SelectedTestCount { get; set; }
        /// <summary>
        /// Review before apply is on unless the host turns it off.
        /// </summary>
        public bool ReviewBeforeApply { get; set; } = true;
    }

    public sealed class TitleUpdateRunSnapshot
    {
        public string SelectedNaming { get; internal set; }
        public string SelectedNamingSample { get; internal set; }
        public string TargetLanguage { get; internal set; }
        public string NavisworksFileName { get; internal set; }
        public string DocumentPathKey { get; internal set; }
        public ClashTitleScope TitleScope { get; internal set; }
        public UpdateClashOption Output { get; internal set; }
        public bool NewClashesOnly { get; internal set; }
        public bool CanIncludeCompleted { get; internal set; }
        public bool IncludeClashTitle { get; internal set; }
        public bool IncludeClashTestName { get; internal set; }
        public UpdatePreviouslyByOption PreviouslyUpdatedBy { get; internal set; }
        public bool CloudFallback { get; internal set; }
        public bool ReviewBeforeApply { get; internal set; }

        /// <summary>
        /// The full path is the key when it is non-empty; the file name is used only when the path
        /// key is null or empty.
        /// </summary>
        public string RecoveryKey => string.IsNullOrEmpty(DocumentPathKey) ? NavisworksFileName : DocumentPathKey;
    }

    public static class TitleUpdateRunPresenter
    {
        /// <summary>
        /// Every condition must hold: at least one selected test, a ready mapping, and a non-blank
        /// document path, naming and naming sample. TargetLanguage is not checked, so a blank
        /// language does not block generation.
        /// </summary>
        public static bool CanGenerate(TitleUpdateRunInput input) =>
            input != null
            && input.SelectedTestCount > 0
            && input.MappingReady
            && !string.IsNullOrWhiteSpace(input.DocumentPath)
            && !string.IsNullOrWhiteSpace(input.SelectedNaming)
            && !string.IsNullOrWhiteSpace(input.SelectedNamingSample);

        /// <summary>
        /// True when any of the five optional switches is on; ReviewBeforeApply is not counted, and
        /// a null input counts as none.
        /// </summary>
        public static bool HasAdvancedOptions(TitleUpdateRunInput input)
        {
            if (input == null)
                return false;
            return input.NewClashesOnly
                   || input.IncludePreviouslyUpdatedByMe
                   || input.IncludeClashTitle
                   || input.IncludeClashTestName
                   || input.CloudFallback;
        }

        /// <summary>
        /// Most fields are copied straight across, but two are derived. NavisworksFileName is the
        /// last path segment, for example Models\Plant.nwd gives Plant.nwd, or null for a blank
        /// path. The single IncludePreviouslyUpdatedByMe flag sets both CanIncludeCompleted and
        /// PreviouslyUpdatedBy, which is Own when the flag is set and Any otherwise.
        /// </summary>
        public static TitleUpdateRunSnapshot Build(TitleUpdateRunInput input)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));
            return new TitleUpdateRunSnapshot
            {
                SelectedNaming = input.SelectedNaming,
                SelectedNamingSample = input.SelectedNamingSample,
                TargetLanguage = input.TargetLanguage,
                NavisworksFileName = string.IsNullOrWhiteSpace(input.DocumentPath)
                    ? null
                    : System.IO.Path.GetFileName(input.DocumentPath),
                DocumentPathKey = input.DocumentPath,
                TitleScope = input.TitleScope,
                Output = input.Output,
                NewClashesOnly = input.NewClashesOnly,
                CanIncludeCompleted = input.IncludePreviouslyUpdatedByMe,
                IncludeClashTitle = input.IncludeClashTitle,
                IncludeClashTestName = input.IncludeClashTestName,
                PreviouslyUpdatedBy = input.IncludePreviouslyUpdatedByMe
                    ? UpdatePreviouslyByOption.Own
                    : UpdatePreviouslyByOption.Any,
                CloudFallback = input.CloudFallback,
                ReviewBeforeApply = input.ReviewBeforeApply
            };
        }
    }
}
