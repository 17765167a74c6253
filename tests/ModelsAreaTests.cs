/*
 * Tests shared model logic with in-memory inputs. A native selection set is read into a
 * SearchSetDefinition, and a definition is round-tripped through the per-file preset store and the
 * legacy library format. The clash test filter presenter and normal transformation for mesh export
 * are also covered. Only the preset test writes to disk, under the temp folder, and it deletes its
 * entry in finally.
 */
using System.Linq;
using Autodesk.Navisworks.Api;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.SearchSets;
using Xunit;

namespace LorleVan.Tests
{
    public class ModelsAreaTests
    {
        /// <summary>
        /// Shorthand for a condition that matches a property by its category and property display
        /// names.
        /// </summary>
        private static SearchCondition Display(string category, string property) => SearchCondition.HasPropertyByDisplayName(category, property);

        [Fact]
        public void NativeSearchSetImportKeepsOrGroupsAndReportsRefusedConditions()
        {
            var search = new Search();
            // The first OR group ANDs "Category equals Walls" with a negated "Name contains Ext".
            // The second holds only a negated has-property on Mark.
            search.SearchConditions.AddGroup(new[]
            {
                Display("Element", "Category").EqualValue(VariantData.FromDisplayString("Walls")),
                Display("Element", "Name").DisplayStringContains("Ext").Negate()
            });
            search.SearchConditions.AddGroup(new[] { Display("Element", "Mark").Negate() });
            // The display name's surrounding spaces must be trimmed away in the result.
            var result = NativeSearchSetReader.Read(new SelectionSet(search) { DisplayName = " Walls " });

            var def = result.Definition;
            Assert.Equal("Walls", def.Name);
            Assert.True(result.HasUsableConditions);
            // The negated contains is dropped, leaving Equals alone in group 0. The negated
            // has-property becomes NotDefined, so each group keeps exactly one condition.
            Assert.Equal(new[] { SearchOperator.Equals, SearchOperator.NotDefined },
                def.Groups.Select(g => g.Conditions.Single().Operator).ToArray());
            Assert.Equal("Walls", def.Groups[0].Conditions[0].Value);
            // Each refused condition is reported as text in DroppedConditions.
            Assert.Contains("negated 'contains'", result.Report.DroppedConditions.Single());

            // A set whose every condition is refused imports nothing.
            var refused = new Search();
            refused.SearchConditions.AddGroup(new[] { Display("Element", "Name").DisplayStringContains("Ext").Negate() });
            // With nothing left after refusal, HasUsableConditions is false.
            Assert.False(NativeSearchSetReader.Read(new SelectionSet(refused)).HasUsableConditions);
        }

        [Fact]
        public void SearchSetSavedForAFileIsReadBackThroughThePresetStore()
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lv-presets", "Tower.nwf");
            var def = new SearchSetDefinition
            {
                Name = "Ducts",
                Scope = new SearchScopeDef { Kind = SearchScopeKind.CurrentSelection, Depth = SearchLocationDepth.Descendants },
                Groups =
                {
                    new SearchConditionGroup { SourceId = "src-1", Conditions = { new SearchConditionDef { Category = "Element", Property = "Mark", Operator = SearchOperator.Undefined } } },
                    new SearchConditionGroup { Conditions = { new SearchConditionDef { IsEnabled = false, Category = "Element", Property = "Width", Operator = SearchOperator.GreaterThan, Value = "2.5" },
                        new SearchConditionDef { Source = SearchConditionSource.GridLocation, GridComponent = GridComponent.Level, Value = "L2" } } }
                }
            };
            try
            {
                SearchSetPresetStore.Save(def, path);
                // Looking up with an upper-cased path and name "DUCTS" expects both the file match
                // and the name match to ignore case.
                var back = SearchSetPresetStore.LoadForFile(path.ToUpperInvariant())["DUCTS"];
                // Comparing serialized forms checks that every field survives the round trip,
                // including SourceId, scope, the disabled flag and the grid-location condition.
                Assert.Equal(SearchSetSerialization.Serialize(def), SearchSetSerialization.Serialize(back));
                // An Undefined operator is read back as NotDefined.
                Assert.Equal(SearchOperator.NotDefined, back.Groups[0].Conditions[0].Operator);
                // The grid-location condition makes computed evaluation necessary.
                Assert.True(back.RequiresComputedEvaluation && back.IsValid());
                // Saving for a file must not add the preset to the legacy library.
                Assert.False(SearchSetPresetStore.LoadLegacy().ContainsKey("Ducts"));
            }
            finally { SearchSetPresetStore.Delete("Ducts", path); }

            // A library saved before versioning is a plain name-to-preset map; a condition saved
            // without the enabled flag stays enabled.
            var legacy = SearchSetPresetLibrary.Parse("{\"Walls\":{\"name\":\"Walls\",\"groups\":[{\"conditions\":[{\"category\":\"Element\",\"property\":\"Category\",\"operator\":\"Equals\",\"value\":\"Walls\"}]}]}}");
            // The legacy map is keyed by name, and lookup with lower-case "walls" still finds
            // "Walls".
            Assert.True(legacy.LoadLegacy()["walls"].IsValid());
        }

        [Fact]
        public void ClashTestListShowsEveryTestWhenItsAnyItemIsChosen()
        {
            var presenter = new LorleVan.Shared.Services.ClashTestSelectionPresenter(new[]
            {
                new IxlaZo.Shared.Models.TestData { TestName = "Clean", Guid = "a", NumOfClashes = 0 },
                new IxlaZo.Shared.Models.TestData { TestName = "Ducts", Guid = "b", NumOfClashes = 5 }
            });
            // By default only Ducts, with 5 clashes, is listed; Clean, with 0, is hidden.
            Assert.Equal(1, presenter.VisibleTestCount);
            // The list's "Any" item carries None.
            presenter.ResultComparison = IxlaZo.Shared.Models.ClashResultCountComparison.None;
            // With None both tests are listed and the threshold input is disabled.
            Assert.Equal(2, presenter.VisibleTestCount);
            Assert.False(presenter.IsResultThresholdEnabled);
        }

        [Fact]
        public void MeshNormalsStayPerpendicularUnderScaleAndFlipWithAMirror()
        {
            // Column-major 4x4 matrices: x scaled by 2 (with a translation), and x mirrored.
            var scaled = new double[] { 2, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 5, 5, 5, 1 };
            // The expected values match the inverse transpose with translation ignored: (1,1,0)
            // becomes (0.5,1,0), then is divided by sqrt(1.25) to give about (0.447, 0.894, 0).
            ClashGlbNormals.TransformNormal(scaled, 1, 1, 0, out var x, out var y, out var z);
            Assert.Equal(0.5 / System.Math.Sqrt(1.25), x, 9);
            Assert.Equal(1 / System.Math.Sqrt(1.25), y, 9);
            var mirrored = new double[] { -1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            ClashGlbNormals.TransformNormal(mirrored, 1, 0, 0, out x, out y, out z);
            // Mirroring x flips a normal along x from 1 to -1.
            Assert.Equal(-1, x, 9);
        }
    }
}
