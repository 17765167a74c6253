using System;
using System.Collections.Generic;
using System.Linq;
using LorleVan.Shared.ContextLibrary;
using LorleVan.Shared.Services;

namespace LorleVan.Shared.RunPublish
{
    /// <summary>What a Run &amp; Publish batch does, fixed when the batch starts.</summary>
    public sealed class RunPublishPlan
    {
        public string BatchId { get; set; }
        public string DocumentIdentity { get; set; }
        public string GroupingPresetJson { get; set; }
        /// <summary>The saved property mapping text at batch start; capture refuses once it differs.</summary>
        public string PropertyMappingSnapshot { get; set; }
        /// <summary>Tests whose definition was repaired; they must run again before publishing.</summary>
        public HashSet<Guid> RepairedTestIds { get; set; } = new HashSet<Guid>();
        public RunPublishTitleOptions Titles { get; set; } = new RunPublishTitleOptions();
    }

    public sealed class RunPublishTitleOptions
    {
        /// <summary>The on-device model that writes the titles.</summary>
        public string ModelId { get; set; }
        public string NamingStandard { get; set; }
        public string NamingStructure { get; set; }
        /// <summary>Empty means the current UI language.</summary>
        public string TargetLanguage { get; set; }
        /// <summary>A ClashTitleScope value.</summary>
        public int Scope { get; set; }
        public bool NewClashesOnly { get; set; }
        public bool IncludePreviouslyUpdated { get; set; }
        public bool IncludeOriginalTitle { get; set; }
        public bool IncludeTestName { get; set; }
        public bool ReviewBeforeApply { get; set; }
    }

    public sealed class RunPublishCapabilities
    {
        /// <summary>Run, group and title tests in the document.</summary>
        public bool LocalOperations { get; set; }
        public string LocalReason { get; set; }
        public bool Publishing { get; set; }
    }

    /// <summary>The web clash set a batch publishes to, and the state of its submission.</summary>
    public sealed class RunPublishDestination
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string ExistingSetId { get; set; }
        public string Name { get; set; }
        public string ProjectId { get; set; }
        /// <summary>Idempotency key of the submission; a retry with the same key cannot create a second set.</summary>
        public Guid RequestKey { get; set; } = Guid.NewGuid();
        public bool? OverwriteWebGroups { get; set; }
        public string MatrixChoiceMode { get; set; }
        public string SelectedMatrixId { get; set; }
        public PreparedContextMode ContextMode { get; set; }
        public List<string> ContextModels { get; set; } = new List<string>();
        public ContextLibraryPlan ContextPlan { get; set; }
        public List<Guid> TestIds { get; set; } = new List<Guid>();
        /// <summary>Tests the existing clash set already holds; they cannot be left out.</summary>
        public List<Guid> RequiredTestIds { get; set; }
        public List<Guid> ExcludedTestIds { get; set; } = new List<Guid>();
        public string PendingSetId { get; set; }
        public string JobId { get; set; }
        public string StatusUrl { get; set; }
        /// <summary>The server accepted (or may have accepted) a submission that has not finished.</summary>
        public bool UnresolvedSubmission { get; set; }

        public IEnumerable<Guid> EffectiveTestIds => TestIds.Concat(RequiredTestIds ?? new List<Guid>()).Except(ExcludedTestIds ?? new List<Guid>());

        /// <summary>Why the chosen tests cannot be published against the document's tests, or null.</summary>
        public string ValidateExclusions(IEnumerable<Guid> liveTestIds)
        {
            var live = new HashSet<Guid>(liveTestIds ?? Enumerable.Empty<Guid>());
            if ((RequiredTestIds ?? new List<Guid>()).Any(id => ExcludedTestIds?.Contains(id) == true))
                return "Tests already in the web clash set cannot be left out.";
            if (!EffectiveTestIds.Any()) return "Select at least one clash test to publish.";
            return EffectiveTestIds.All(live.Contains) ? null : "A selected clash test is no longer in this document.";
        }
    }

    public sealed class RunPublishTest
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public DateTime? LastRun { get; set; }
        public int ResultCount { get; set; }
        public int GroupCount { get; set; }
        public string BlockedReason { get; set; }
        public bool Repaired { get; set; }
        /// <summary>Never run, results not current ("Ok"), or definition repaired since the last run.</summary>
        public bool NeedsRun => Repaired || LastRun == null || Status != "Ok";
    }

    public sealed class RunPublishStepResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public sealed class RunPublishTitleResult
    {
        public bool ApplicationCompleted { get; set; }
        public bool HasWarnings { get; set; }
        public int Applied { get; set; }
        public int Failed { get; set; }
        public int Skipped { get; set; }
        public bool Cancelled { get; set; }
        public bool DocumentUnsafe { get; set; }
        public string Message { get; set; }
    }

    public sealed class RunPublishCapture
    {
        public int ResultCount { get; set; }
        /// <summary>The publisher's captured payload, handed back to it unchanged for publishing.</summary>
        public object Payload { get; set; }
    }

    /// <summary>The publisher's outcome states (PreparedPublicationOutcome.State), by name.</summary>
    public enum RunPublishState { Pending, Submitted, Running, Completed, Failed, Rejected, Ambiguous, Cancelled }

    public sealed class RunPublishPublicationResult
    {
        public bool NeedsRecovery { get; set; }
        public RunPublishState State { get; set; }
        public string ClashSetId { get; set; }
        public string Message { get; set; }
    }
}
