using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorleVan.Shared.RunPublish;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// The Run &amp; Publish batch over the chosen tests: run those whose results are not current,
    /// group them with a preset, update their titles, capture and publish them to the web clash
    /// set, reporting each step's state. The steps are the operations' own; this only orders them
    /// and decides what a step's outcome means for the rest.
    /// </summary>
    public sealed class RunPublishPresenter
    {
        public const string RunStep = "run", GroupStep = "group", TitleStep = "titles", CaptureStep = "capture", PublishStep = "publish";

        public RunPublishPresenter(RunPublishLaunchOptions options) => Options = options ?? new RunPublishLaunchOptions();

        public RunPublishLaunchOptions Options { get; private set; }
        public bool IsRunning { get; private set; }

        /// <summary>A later launch replaces the options of a window that is not running a batch; false while one runs.</summary>
        public bool ReceiveLaunch(RunPublishLaunchOptions options)
        {
            if (IsRunning || options == null) return false;
            Options = options;
            return true;
        }

        public RunPublishDestination Destination(IEnumerable<Guid> testIds) => new RunPublishDestination
        {
            ExistingSetId = Options.CreateDestination ? null : Options.ExistingSetId,
            Name = Options.Name,
            ProjectId = Options.ProjectId,
            OverwriteWebGroups = Options.OverwriteWebGroups,
            TestIds = testIds.Distinct().ToList()
        };

        public static List<(string Key, string Title)> Steps() => new List<(string, string)>
        {
            (RunStep, "Run clash tests"), (GroupStep, "Group clashes"), (TitleStep, "Update clash titles"),
            (CaptureStep, "Capture results and viewpoints"), (PublishStep, "Publish to the web clash set")
        };

        /// <summary>
        /// Runs the batch. A step that fails stops the batch (its exception propagates after the
        /// step is marked failed); grouping problems are carried as a warning, titles that did not
        /// finish applying stop it before anything is captured.
        /// </summary>
        public async Task<RunPublishPublicationResult> RunAsync(IRunPublishOperations ops, RunPublishDestination destination, bool group, bool titles,
            Action<string, ProgressStepState, string> step, CancellationToken ct)
        {
            if (IsRunning) throw new InvalidOperationException("A Run & Publish batch is already running.");
            IsRunning = true;
            string current = null;
            void Mark(string key, ProgressStepState state, string detail = null) { current = state == ProgressStepState.Running ? key : null; step?.Invoke(key, state, detail); }
            try
            {
                var ids = destination.EffectiveTestIds.ToList();
                if (ids.Count == 0) throw new InvalidOperationException("Choose at least one clash test to publish.");
                Mark(RunStep, ProgressStepState.Running);
                var live = (await ops.LoadTestsAsync(ct)).ToDictionary(t => t.Id);
                var missing = ids.Where(id => !live.ContainsKey(id)).ToList();
                if (missing.Count > 0) throw new InvalidOperationException(missing.Count + " selected clash test(s) no longer exist.");
                var blocked = ids.Select(id => live[id]).FirstOrDefault(t => !string.IsNullOrEmpty(t.BlockedReason));
                if (blocked != null) throw new InvalidOperationException(blocked.Name + ": " + blocked.BlockedReason);
                var stale = ids.Where(id => live[id].NeedsRun).ToList();
                foreach (var id in stale) await ops.RunTestAsync(id, ct);
                Mark(RunStep, stale.Count == 0 ? ProgressStepState.Skipped : ProgressStepState.Done, stale.Count == 0 ? "Results are current." : stale.Count + " test(s) run.");

                string warning = null;
                if (group)
                {
                    Mark(GroupStep, ProgressStepState.Running);
                    var problems = new List<string>();
                    foreach (var id in ids)
                    {
                        var grouped = await ops.GroupTestAsync(id, ct);
                        if (!grouped.Success) problems.Add(live[id].Name + ": " + grouped.Message);
                    }
                    warning = problems.Count == 0 ? null : string.Join("; ", problems);
                    Mark(GroupStep, ProgressStepState.Done, warning);
                }
                else Mark(GroupStep, ProgressStepState.Skipped);

                if (titles)
                {
                    Mark(TitleStep, ProgressStepState.Running);
                    var result = await ops.UpdateTitlesAsync(ids, ct);
                    if (result.Cancelled) throw new OperationCanceledException(result.Message, ct);
                    if (result.DocumentUnsafe || !result.ApplicationCompleted) throw new InvalidOperationException(result.Message);
                    Mark(TitleStep, ProgressStepState.Done, result.Message);
                }
                else Mark(TitleStep, ProgressStepState.Skipped);

                Mark(CaptureStep, ProgressStepState.Running);
                var capture = await ops.CaptureAsync(destination, ct);
                Mark(CaptureStep, ProgressStepState.Done, capture.ResultCount + " result(s).");
                Mark(PublishStep, ProgressStepState.Running);
                var published = await ops.PublishAsync(destination, capture, ct);
                bool ok = published.State == RunPublishState.Completed || published.State == RunPublishState.Running || published.State == RunPublishState.Submitted;
                Mark(PublishStep, ok ? ProgressStepState.Done : ProgressStepState.Failed, (warning == null ? string.Empty : "Grouping: " + warning + " ") + published.Message);
                return published;
            }
            catch (Exception ex)
            {
                if (current != null) step?.Invoke(current, ProgressStepState.Failed, ex.Message);
                throw;
            }
            finally { IsRunning = false; }
        }
    }
}
