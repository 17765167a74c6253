/*
 * Checks windows' state and planning logic that needs no web API: progress window lifecycle rules,
 * search-set validation codes with their group and condition places, value-split set generation
 * and name formats, saved name formats per dimension count, and the element mapping draft kept
 * apart from saved mappings. It also builds the two-model federation that the job tests run on. A
 * second class checks the run-and-publish batch against recording operations, including the order
 * of the steps it asks for and where a failure stops the batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using IxlaZo.Shared;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Services;
using LorleVan.Shared.SearchSets;
using LorleVan.Shared.Windows;
using Xunit;

namespace LorleVan.Tests
{
    /// <summary>
    /// Also holds Federation, which the job tests use to get their document.
    /// </summary>
    public class WindowsAreaTests
    {
        /// <summary>A saved federation of two models whose boxes overlap, made the active document.</summary>
        internal static Document Federation()
        {
            // A new temp .nwf name each call; the title test uses this path as its document key.
            var doc = new Document(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".nwf"));
            // Struct sits 0.5 along x from Arch, and each item i spans x+3i to x+3i+1, so the two
            // models' items overlap in pairs while items 3 apart never meet.
            foreach (var (file, x) in new[] { ("Arch.nwc", 0.0), ("Struct.nwc", 0.5) })
            {
                var root = new ModelItem(file);
                var layer = root.Add(new ModelItem("Level 1"));
                for (int i = 0; i < 2; i++)
                    layer.Add(new ModelItem(file + " item " + i, "Wall", new BoundingBox3D(new Point3D(x + i * 3, 0, 0), new Point3D(x + i * 3 + 1, 1, 1))) { IsObject = true, InstanceGuid = Guid.NewGuid() })
                        .SetProperty("Item", "Name", VariantData.FromDisplayString((x == 0 ? "Wall " : "Beam ") + i)).SetProperty("Item", "Source File", VariantData.FromDisplayString(file))
                        .SetProperty("Item", "GUID", VariantData.FromDisplayString("g-" + file + i)).SetProperty("Element", "Category", VariantData.FromDisplayString(x == 0 ? "Walls" : "Framing"))
                        .SetProperty("Item", "Layer", VariantData.FromDisplayString("Level 1")).SetProperty("Element", "Type", VariantData.FromDisplayString("Generic"));
                // The model takes the file name, which is also each element's "Source File" value
                // that the saved sets match on.
                doc.Models.Add(new Model(file, root));
            }
            // Made active because presenters and searches in the job tests work on the active
            // document.
            Autodesk.Navisworks.Api.Application.SetActiveDocument(doc);
            return doc;
        }

        [Fact]
        public void ProgressLifecycleKeepsFinishedJobsFinishedAndOffersTheRightButton()
        {
            // A new state offers Cancel while still local.
            var s = new TaskProgressWindowState();
            Assert.Equal(TaskProgressPrimaryAction.Cancel, s.PrimaryAction);
            // Moving to the cloud takes the Cancel button away.
            s.EnterCloudContinuation();
            Assert.Equal(TaskProgressPrimaryAction.None, s.PrimaryAction);
            s.MarkCancelled();   // a cloud run cannot be shown as cancelled
            Assert.Equal(TaskProgressLifecycleState.RunningCloud, s.Lifecycle);
            s.MarkCloudUnconfirmed();
            Assert.Equal(TaskProgressPrimaryAction.Detach, s.PrimaryAction);
            // Succeeding with warnings is terminal; the later MarkFailed leaves both the state and
            // the Close button as they are.
            s.MarkSucceeded(true);
            s.MarkFailed();
            Assert.Equal(TaskProgressLifecycleState.SucceededWithWarnings, s.Lifecycle);
            Assert.Equal(TaskProgressPrimaryAction.Close, s.PrimaryAction);

            var local = new TaskProgressWindowState();
            local.MarkCloudUnconfirmed();   // only a cloud run becomes unconfirmed
            // Stopping is kept: the later move to the cloud does not replace it, and cancelling
            // then makes the job terminal.
            local.MarkStopping();
            local.EnterCloudContinuation();
            Assert.Equal(TaskProgressLifecycleState.Stopping, local.Lifecycle);
            local.MarkCancelled();
            Assert.True(local.IsTerminal);
        }

        [Fact]
        public void SearchSetValidatorNamesEachProblemWithItsPlace()
        {
            SearchConditionDef Cond(string cat, string prop, string value, bool on = true, SearchOperator op = SearchOperator.Equals)
                => new SearchConditionDef { Category = cat, Property = prop, Value = value, IsEnabled = on, Operator = op };
            var def = new SearchSetDefinition
            {
                Groups =
                {
                    new SearchConditionGroup { Conditions = { Cond("Item", "Type", "Wall"), Cond("Item", "Layer", " "), Cond("Item", null, "x", on: false) } },
                    new SearchConditionGroup(),
                    new SearchConditionGroup { Conditions = { Cond("Item", "Mark", null, op: SearchOperator.Defined), new SearchConditionDef { Source = SearchConditionSource.GridLocation } } }
                }
            };
            // Issues come out in order: no name (places -1), the blank layer value, the empty
            // second group, and the grid-location condition with nothing filled; the disabled
            // condition without a property and the Defined condition without a value are not
            // reported.
            var issues = SearchSetValidator.Validate(def);
            Assert.Equal(new[] { "MissingName:-1:-1", "IncompleteCondition:0:1", "EmptyGroup:1:-1", "IncompleteCondition:2:1" },
                issues.Select(i => i.Code + ":" + i.GroupIndex + ":" + i.ConditionIndex).ToArray());

            var parked = new SearchSetDefinition { Name = "A", Groups = { new SearchConditionGroup { Conditions = { Cond("Item", "Type", "Wall", on: false) } } } };
            // A set whose only condition is disabled yields a single NoEnabledConditions issue.
            Assert.Equal(SearchSetValidationCode.NoEnabledConditions, SearchSetValidator.Validate(parked).Single().Code);
            // A named set with no groups yields only NoGroups.
            Assert.Equal(SearchSetValidationCode.NoGroups, SearchSetValidator.Validate(new SearchSetDefinition { Name = "A" }).Single().Code);
        }

        [Fact]
        public void ValueSplitMakesOneSetPerCombinationAndedIntoEachBaseGroup()
        {
            var baseDef = new SearchSetDefinition
            {
                Name = "Walls",
                Groups = { new SearchConditionGroup { Conditions = { new SearchConditionDef { Category = "Item", Property = "Type", Value = "Wall" } } }, new SearchConditionGroup { Conditions = { new SearchConditionDef { Category = "Item", Property = "Type", Value = "Panel" } } } }
            };
            // The choices are given as L2 then L1, yet the names below come out L1 first.
            var level = new ValueSplitDimension { Label = "Level", ConditionTemplate = new SearchConditionDef { Category = "Item", Property = "Level", IgnoreCase = true }, Choices = new[] { new ValueSplitChoice { Value = "L2" }, new ValueSplitChoice { Value = "L1" } } };
            var source = new ValueSplitDimension { Label = "Source", IsModelSource = true, Choices = new[] { new ValueSplitChoice { Value = "Arch", SourceName = "Arch.nwc", SourceIds = new[] { "a1", "a2" } } } };
            var dims = new List<ValueSplitDimension> { level, source };

            // The format fills {base} with "Walls", {value1} with the level, {label2} with
            // "Source" and {value2} with the source value.
            var defs = ValueSplitPlanner.BuildCombinedDefinitions(dims, "", baseDef, true, 500, "{base} - {value1} {label2} {value2}");
            Assert.Equal(new[] { "Walls - L1 Source Arch", "Walls - L2 Source Arch" }, defs.Select(d => d.Name).ToArray());
            // Two base groups times two sources, each with the base condition and the level value.
            Assert.Equal(4, defs[0].Groups.Count);
            Assert.All(defs[0].Groups, g => Assert.Equal(new[] { "Type", "Level" }, g.Conditions.Select(c => c.Property).ToArray()));
            // Each copy of a base group is scoped to one of the source's two ids.
            Assert.Equal(new[] { "a1", "a2", "a1", "a2" }, defs[0].Groups.Select(g => g.SourceId).ToArray());
            Assert.Equal("Wall", baseDef.Groups[0].Conditions.Single().Value);   // the base is not changed

            // The same dimensions are refused with the 500 lowered to 1 and the flag off.
            Assert.Throws<InvalidOperationException>(() => ValueSplitPlanner.BuildCombinedDefinitions(dims, "", baseDef, false, 1, "{value1}"));
            // An empty base drops its separator; a format that names no value or a missing dimension is refused.
            Assert.Equal("L2", ValueSplitNameFormatter.Format("{base} - {value1}", dims, new[] { new ValueSplitChoice { Value = "L2" } }, ""));
            Assert.Throws<FormatException>(() => ValueSplitNameFormatter.ValidateFormat("{label1}", 1));
            Assert.Throws<FormatException>(() => ValueSplitNameFormatter.ValidateFormat("{value3}", 2));
        }

        [Fact]
        public void ValueSplitNameFormatsAreKeptPerDimensionCountAndNotOverwrittenUnasked()
        {
            // A fresh file keeps earlier saved formats out of the checks.
            ValueSplitNameFormatStore.FilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            Assert.True(ValueSplitNameFormatStore.Save("Short", "{value1}", 1, overwrite: false));
            // Names compare without case within one dimension count, so "short" is refused while
            // overwrite is off.
            Assert.False(ValueSplitNameFormatStore.Save("short", "{label1} {value1}", 1, overwrite: false));
            // The same name is allowed again for two dimensions, because formats are kept per
            // count.
            Assert.True(ValueSplitNameFormatStore.Save("Short", "{value1}-{value2}", 2, overwrite: false));
            Assert.Equal("{value1}", ValueSplitNameFormatStore.Load(1).Single().Format);
            // Deleting also ignores case and only touches the one-dimension list.
            ValueSplitNameFormatStore.Delete("SHORT", 1);
            Assert.Empty(ValueSplitNameFormatStore.Load(1));
            Assert.Single(ValueSplitNameFormatStore.Load(2));
        }

        [Fact]
        public void ElementDraftStagesEditsApartFromTheSavedMappingsAndReportsOnlyChanges()
        {
            PropertyMappingConfig Mapped(string file) => new PropertyMappingConfig
            {
                ModelFileName = file, NameIdentifier = new PropertyIdentifier("Item", "Name"), ElementIdIdentifier = new PropertyIdentifier("Item", "GUID"),
                CategoryIdentifier = new PropertyIdentifier("Element", "Category"), LayerLevelIdentifier = new PropertyIdentifier("Item", "Layer"), TypeIdentifier = new PropertyIdentifier("Element", "Type")
            };
            // Both models get the full set of element identifiers; the draft starts from these
            // saved configs.
            var saved = new Dictionary<string, PropertyMappingConfig> { ["A.nwc"] = Mapped("A.nwc"), ["B.nwc"] = Mapped("B.nwc") };
            var draft = new MappingElementDraft(saved);
            Assert.False(draft.IsDirty);

            var level = new PropertyMappingConfig { NameIdentifier = new PropertyIdentifier("Item", "Mark") };
            draft.SaveLevel("A.nwc", "L1", level);
            Assert.Null(saved["A.nwc"].LevelOverrides);   // the saved configs are not touched
            // File names are looked up without case, so "a.nwc" finds the override saved for
            // "A.nwc".
            Assert.Equal("Mark", draft.Resolve("a.nwc", "L1").NameIdentifier.Property);
            Assert.Equal("Layer", draft.Resolve("A.nwc", "L1").LayerLevelIdentifier.Property);   // inherited
            // Only the model that got a level override is reported as changed.
            Assert.Equal("A.nwc", draft.ChangedConfigs.Single().ModelFileName);

            // MarkSaved makes the current draft the clean baseline, so the removal below makes it
            // dirty again.
            draft.MarkSaved();
            draft.SaveLevel("A.nwc", "L1", new PropertyMappingConfig { NameIdentifier = new PropertyIdentifier() });   // an empty override removes it
            Assert.Null(draft.GetLevel("A.nwc", "L1"));
            Assert.True(draft.IsDirty);
            // A model with no saved mapping resolves to an empty config.
            Assert.True(draft.Get("C.nwc").IsEmpty());
        }
    }
}
namespace LorleVan.Tests
{
    using LorleVan.Shared.RunPublish;

    /// <summary>
    /// Runs the presenter's batch against recorded operations only, with no document or server.
    /// </summary>
    public class RunPublishPresenterTests
    {
        /// <summary>Operations that record the steps asked of them; tests needing a run have no LastRun.</summary>
        private sealed class RecordingOperations : IRunPublishOperations
        {
            /// <summary>
            /// Each step the presenter asks for is appended here, named after the test or
            /// destination it concerns.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public List<RunPublishTest> Tests = new List<RunPublishTest>();
            /// <summary>
            /// Defaults to titles fully applied; the test swaps in a failed result to stop the
            /// batch.
            /// </summary>
            public RunPublishTitleResult Titles = new RunPublishTitleResult { ApplicationCompleted = true, Message = "2 applied" };
            public bool IsDocumentCurrent => true;
            public Task<IReadOnlyList<RunPublishTest>> LoadTestsAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<RunPublishTest>>(Tests);
            /// <summary>
            /// Running returns the test unchanged, so its status and LastRun stay as set up.
            /// </summary>
            public Task<RunPublishTest> RunTestAsync(Guid id, CancellationToken ct) { Calls.Add("run " + Name(id)); return Task.FromResult(Tests.First(t => t.Id == id)); }
            public Task<RunPublishStepResult> GroupTestAsync(Guid id, CancellationToken ct) { Calls.Add("group " + Name(id)); return Task.FromResult(new RunPublishStepResult { Success = true }); }
            public Task<RunPublishTitleResult> UpdateTitlesAsync(IReadOnlyList<Guid> ids, CancellationToken ct) { Calls.Add("titles " + ids.Count); return Task.FromResult(Titles); }
            public Task<RunPublishCapture> CaptureAsync(RunPublishDestination d, CancellationToken ct) { Calls.Add("capture"); return Task.FromResult(new RunPublishCapture { ResultCount = 7 }); }
            public Task<RunPublishPublicationResult> PublishAsync(RunPublishDestination d, RunPublishCapture c, CancellationToken ct) { Calls.Add("publish " + d.Name); return Task.FromResult(new RunPublishPublicationResult { State = RunPublishState.Completed, ClashSetId = "set-1" }); }
            private string Name(Guid id) => Tests.First(t => t.Id == id).Name;
        }

        [Fact]
        public async Task BatchRunsOnlyStaleTestsThenPublishesAndStopsWhenTitlesDidNotApply()
        {
            // A has a LastRun and status "Ok"; B is "New" with no LastRun, so only B counts as
            // stale and is run.
            var ops = new RecordingOperations { Tests = { new RunPublishTest { Id = Guid.NewGuid(), Name = "A", Status = "Ok", LastRun = DateTime.Now }, new RunPublishTest { Id = Guid.NewGuid(), Name = "B", Status = "New" } } };
            // Creating a destination while an ExistingSetId is passed, to check that the id is
            // dropped.
            var presenter = new RunPublishPresenter(new RunPublishLaunchOptions { CreateDestination = true, Name = "Tower", ExistingSetId = "old" });
            var destination = presenter.Destination(ops.Tests.Select(t => t.Id));
            Assert.Null(destination.ExistingSetId);   // a new destination ignores a stale set id
            var steps = new List<string>();
            // With grouping off, the group step is reported Skipped without calling the
            // operations.
            var result = await presenter.RunAsync(ops, destination, group: false, titles: true, (key, state, detail) => steps.Add(key + ":" + state), CancellationToken.None);
            Assert.Equal("set-1", result.ClashSetId);
            // Titles are updated for both chosen tests, not just the one that was run.
            Assert.Equal(new[] { "run B", "titles 2", "capture", "publish Tower" }, ops.Calls);
            Assert.Equal("run:Running run:Done group:Skipped titles:Running titles:Done capture:Running capture:Done publish:Running publish:Done", string.Join(" ", steps));

            // Titles left half applied stop the batch before anything is captured; the step shows why.
            ops.Calls.Clear(); steps.Clear();
            // ApplicationCompleted false is what stops the batch at the titles step.
            ops.Titles = new RunPublishTitleResult { ApplicationCompleted = false, Message = "1 failed" };
            await Assert.ThrowsAsync<InvalidOperationException>(() => presenter.RunAsync(ops, destination, true, true, (key, state, detail) => steps.Add(key + ":" + state + ":" + detail), CancellationToken.None));
            Assert.DoesNotContain("capture", ops.Calls);
            Assert.Equal("titles:Failed:1 failed", steps.Last());
            // The failed batch left the presenter idle, so a new launch is accepted.
            Assert.True(presenter.ReceiveLaunch(new RunPublishLaunchOptions { ExistingSetId = "set-1" }));   // not running any more

            // A chosen test that is gone refuses the batch before any step runs.
            ops.Calls.Clear();
            // A destination naming an unknown test is refused before any operation is called.
            await Assert.ThrowsAsync<InvalidOperationException>(() => presenter.RunAsync(ops, presenter.Destination(new[] { Guid.NewGuid() }), false, false, null, CancellationToken.None));
            Assert.Empty(ops.Calls);
        }
    }
}
