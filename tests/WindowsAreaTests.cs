using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxlaZo.Shared.Models;
using LorleVan.Shared.SearchSets;
using LorleVan.Shared.Windows;
using Xunit;

namespace LorleVan.Tests
{
    public class WindowsAreaTests
    {
        [Fact]
        public void ProgressLifecycleKeepsFinishedJobsFinishedAndOffersTheRightButton()
        {
            var s = new TaskProgressWindowState();
            Assert.Equal(TaskProgressPrimaryAction.Cancel, s.PrimaryAction);
            s.EnterCloudContinuation();
            Assert.Equal(TaskProgressPrimaryAction.None, s.PrimaryAction);
            s.MarkCancelled();   // a cloud run cannot be shown as cancelled
            Assert.Equal(TaskProgressLifecycleState.RunningCloud, s.Lifecycle);
            s.MarkCloudUnconfirmed();
            Assert.Equal(TaskProgressPrimaryAction.Detach, s.PrimaryAction);
            s.MarkSucceeded(true);
            s.MarkFailed();
            Assert.Equal(TaskProgressLifecycleState.SucceededWithWarnings, s.Lifecycle);
            Assert.Equal(TaskProgressPrimaryAction.Close, s.PrimaryAction);

            var local = new TaskProgressWindowState();
            local.MarkCloudUnconfirmed();   // only a cloud run becomes unconfirmed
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
            var issues = SearchSetValidator.Validate(def);
            Assert.Equal(new[] { "MissingName:-1:-1", "IncompleteCondition:0:1", "EmptyGroup:1:-1", "IncompleteCondition:2:1" },
                issues.Select(i => i.Code + ":" + i.GroupIndex + ":" + i.ConditionIndex).ToArray());

            var parked = new SearchSetDefinition { Name = "A", Groups = { new SearchConditionGroup { Conditions = { Cond("Item", "Type", "Wall", on: false) } } } };
            Assert.Equal(SearchSetValidationCode.NoEnabledConditions, SearchSetValidator.Validate(parked).Single().Code);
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
            var level = new ValueSplitDimension { Label = "Level", ConditionTemplate = new SearchConditionDef { Category = "Item", Property = "Level", IgnoreCase = true }, Choices = new[] { new ValueSplitChoice { Value = "L2" }, new ValueSplitChoice { Value = "L1" } } };
            var source = new ValueSplitDimension { Label = "Source", IsModelSource = true, Choices = new[] { new ValueSplitChoice { Value = "Arch", SourceName = "Arch.nwc", SourceIds = new[] { "a1", "a2" } } } };
            var dims = new List<ValueSplitDimension> { level, source };

            var defs = ValueSplitPlanner.BuildCombinedDefinitions(dims, "", baseDef, true, 500, "{base} - {value1} {label2} {value2}");
            Assert.Equal(new[] { "Walls - L1 Source Arch", "Walls - L2 Source Arch" }, defs.Select(d => d.Name).ToArray());
            // Two base groups times two sources, each with the base condition and the level value.
            Assert.Equal(4, defs[0].Groups.Count);
            Assert.All(defs[0].Groups, g => Assert.Equal(new[] { "Type", "Level" }, g.Conditions.Select(c => c.Property).ToArray()));
            Assert.Equal(new[] { "a1", "a2", "a1", "a2" }, defs[0].Groups.Select(g => g.SourceId).ToArray());
            Assert.Equal("Wall", baseDef.Groups[0].Conditions.Single().Value);   // the base is not changed

            Assert.Throws<InvalidOperationException>(() => ValueSplitPlanner.BuildCombinedDefinitions(dims, "", baseDef, false, 1, "{value1}"));
            // An empty base drops its separator; a format that names no value or a missing dimension is refused.
            Assert.Equal("L2", ValueSplitNameFormatter.Format("{base} - {value1}", dims, new[] { new ValueSplitChoice { Value = "L2" } }, ""));
            Assert.Throws<FormatException>(() => ValueSplitNameFormatter.ValidateFormat("{label1}", 1));
            Assert.Throws<FormatException>(() => ValueSplitNameFormatter.ValidateFormat("{value3}", 2));
        }

        [Fact]
        public void ValueSplitNameFormatsAreKeptPerDimensionCountAndNotOverwrittenUnasked()
        {
            ValueSplitNameFormatStore.FilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            Assert.True(ValueSplitNameFormatStore.Save("Short", "{value1}", 1, overwrite: false));
            Assert.False(ValueSplitNameFormatStore.Save("short", "{label1} {value1}", 1, overwrite: false));
            Assert.True(ValueSplitNameFormatStore.Save("Short", "{value1}-{value2}", 2, overwrite: false));
            Assert.Equal("{value1}", ValueSplitNameFormatStore.Load(1).Single().Format);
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
            var saved = new Dictionary<string, PropertyMappingConfig> { ["A.nwc"] = Mapped("A.nwc"), ["B.nwc"] = Mapped("B.nwc") };
            var draft = new MappingElementDraft(saved);
            Assert.False(draft.IsDirty);

            var level = new PropertyMappingConfig { NameIdentifier = new PropertyIdentifier("Item", "Mark") };
            draft.SaveLevel("A.nwc", "L1", level);
            Assert.Null(saved["A.nwc"].LevelOverrides);   // the saved configs are not touched
            Assert.Equal("Mark", draft.Resolve("a.nwc", "L1").NameIdentifier.Property);
            Assert.Equal("Layer", draft.Resolve("A.nwc", "L1").LayerLevelIdentifier.Property);   // inherited
            Assert.Equal("A.nwc", draft.ChangedConfigs.Single().ModelFileName);

            draft.MarkSaved();
            draft.SaveLevel("A.nwc", "L1", new PropertyMappingConfig { NameIdentifier = new PropertyIdentifier() });   // an empty override removes it
            Assert.Null(draft.GetLevel("A.nwc", "L1"));
            Assert.True(draft.IsDirty);
            Assert.True(draft.Get("C.nwc").IsEmpty());
        }
    }
}
