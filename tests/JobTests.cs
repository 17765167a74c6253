/*
 * Tests clash grouping, search sets and property mapping against Navisworks documents that are
 * assembled in code from ModelItem trees carrying set property values. Each test builds its items,
 * runs the service, then checks the names and counts that come out: group and bucket names, the
 * display names a saved search finds, and the fields read through a mapping. GroupingEngine is
 * driven directly with GroupingClashItem values, and the bucket output is printed as name:index
 * strings, so a single assertion covers both the names and the membership. The property mapping
 * test writes into the shared Settings.Default and restores the previous value in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Models;
using LorleVan.Shared.SearchSets;
using LorleVan.Shared.Services;
using Xunit;

namespace LorleVan.Tests
{
    /// <summary>"Group Clashes", "Sets" and "Property Mapping" below their windows, on stand-in documents.</summary>
    public class JobTests
    {
        [Fact]
        public void GroupClashesMakesOneNativeGroupPerRuleValueOfTheTestsResults()
        {
            var doc = new Document();
            var root = new ModelItem("Tower.nwc");
            // Adds an object item under root whose Element/Category property holds the given text;
            // SetProperty returns the item, so the call can be used as a value.
            ModelItem El(string category) => root.Add(new ModelItem(category) { IsObject = true }).SetProperty("Element", "Category", VariantData.FromDisplayString(category));
            ModelItem duct = El("Ducts"), pipe = El("Pipes"), beam = El("Framing");
            doc.Models.Add(new Model("Tower.nwc", root));
            Application.SetActiveDocument(doc);
            var tests = doc.GetClash().TestsData;
            tests.AddClashTest(new ClashTest { DisplayName = "MEP vs STR" });
            var test = (ClashTest)tests.GetTests().Last();
            // Copies a new result into parent and returns the last child, that is, the result as
            // it sits in the tree, which is the object later handed to TestsEditResultStatus.
            ClashResult Add(GroupItem parent, string name, ModelItem a, ModelItem b)
            {
                tests.TestsAddCopy(parent, new ClashResult(name, a, b, new Point3D(0, 0, 0), -0.01));
                return (ClashResult)parent.Children.Last();
            }
            // Results 1 and 2 hold duct and beam in opposite orders, while 3 pairs the pipe with
            // the beam.
            Add(test, "1", duct, beam); Add(test, "2", beam, duct); Add(test, "3", pipe, beam);
            // Result 4 is a duct-beam clash marked Resolved, so the New-only status filter leaves
            // it out.
            tests.TestsEditResultStatus(Add(test, "4", duct, beam), ClashResultStatus.Resolved, null);
            // An existing group named Old holds result 5, another duct-beam clash, so the preset's
            // ungroup-first step is what releases it.
            tests.TestsAddCopy(test, new ClashResultGroup { DisplayName = "Old" });
            Add((GroupItem)test.Children.Last(), "5", duct, beam);

            // The only rule groups by Element/Category, taking both sides as an unordered pair.
            var preset = new GroupingPreset
            {
                NamePrefix = "MEP: ", UngroupExistingFirst = true, Filter = new GroupingFilter { Statuses = new List<ClashStatus> { ClashStatus.New } },
                Rules = { new GroupingRule { Category = "Element", Property = "Category", Side = GroupingSide.Pair } }
            };
            var result = new ClashGroupingService().Apply(doc, new[] { test }, preset);
            // One group is created and three results moved: 1, 2 and 5.
            Assert.Equal((1, 3), (result.GroupsCreated, result.ResultsMoved));
            // 1, 2 and the formerly grouped 5 share the pair; the lone pipe clash and the filtered-out
            // resolved one stay at the test's root, and the emptied old group is gone.
            var group = Assert.Single(test.Children.OfType<ClashResultGroup>());
            // The group name is the prefix followed by the two values joined with " × "; results 1
            // and 2 list duct and beam in opposite orders, yet both arrive at this one name.
            Assert.Equal("MEP: Ducts × Framing", group.DisplayName);
            // Children are checked in order, so the moved results keep the sequence 1, 2, 5.
            Assert.Equal("1 2 5", string.Join(" ", group.Children.Select(c => c.DisplayName)));
            Assert.Equal("3 4", string.Join(" ", test.Children.OfType<ClashResult>().Select(c => c.DisplayName)));
        }

        [Fact]
        public void GroupingBucketsFollowTheSidesBandsGridComponentsAndMinimumSize()
        {
            // Builds one clash with A and B Element/Category values, a level and grid location,
            // status New and an optional distance.
            GroupingClashItem Item(string a, string b, string level, string grid, double? distance) => new GroupingClashItem { Guid = Guid.NewGuid() }
                .SetA("Element", "Category", a).SetB("Element", "Category", b).SetLocation(level, grid).SetClashData(ClashStatus.New, null, distance);
            // Items 0 to 3. Item 1's A value has a trailing space, item 2's B is blank, and item 3
            // has no A value, no location and no distance.
            var items = new[] { Item("Duct", "Pipe", "L1", "C-4", 0.01), Item("Pipe ", "Duct", "L1", null, 0.03), Item("Duct", "", "L2", "C-4", 0.2), Item(null, "Beam", null, null, null) };
            // Runs the engine with " / " as the separator and the given minimum, and prints each
            // bucket as name:indices with the groups before "|" and the ungrouped after it; "Duct
            // × Pipe:01" means items 0 and 1.
            string Buckets(int min, string template, params GroupingRule[] rules)
            {
                var c = GroupingEngine.ComputeDetailed(items, rules, template, " / ", min);
                string Show(GroupingBucket b) => b.Name + ":" + string.Concat(b.MemberGuids.Select(g => Array.FindIndex(items, i => i.Guid == g)));
                return string.Join(", ", c.Groups.Select(Show)) + " | " + string.Join(", ", c.Ungrouped.Select(Show));
            }
            // Category and property are written in a different case from the stored names, so
            // matching them ignores case.
            GroupingRule Property(GroupingSide side) => new GroupingRule { Category = "element", Property = "CATEGORY", Side = side };
            GroupingRule Grid(GridComponent part) => new GroupingRule { Source = GroupingSource.GridLevel, GridComponent = part };

            // A pair is one bucket whichever side holds which value; a bucket below the minimum stays ungrouped.
            Assert.Equal("Duct × Pipe:01 | (No value) × Duct:2, (No value) × Beam:3", Buckets(2, null, Property(GroupingSide.Pair)));
            // Either takes B only when A is blank.
            Assert.Equal("Duct:02, Pipe:1, Beam:3 | ", Buckets(1, null, Property(GroupingSide.Either)));
            // Level, grid or both; a missing part is left out, a missing location has no value.
            Assert.Equal("L1:01, L2:2 | (No value):3", Buckets(1, null, Grid(GridComponent.Level)));
            // Items 0 and 2 share grid C-4; item 1 has no grid, so it joins item 3 under "(No
            // value)", and that bucket is listed as ungrouped even though two members exceed the
            // minimum of 1.
            Assert.Equal("C-4:02 | (No value):13", Buckets(1, null, Grid(GridComponent.Grid)));
            // With both parts the name is level then grid in parentheses; item 1 has no grid and
            // is named by its level alone.
            Assert.Equal("L1 (C-4):0, L1:1, L2 (C-4):2 | (No value):3", Buckets(1, null, Grid(GridComponent.GridLevel)));
            // Bands are half-open, so a value on an edge goes up.
            var bands = NumericBand.AutoSeed(new[] { 0.0, 0.4 }, 2);
            // AutoSeed over 0.0 and 0.4 with two bands gives the edge 0.2: distances 0.01 and 0.03
            // go to "< 0.2", 0.2 goes to "≥ 0.2", and item 3's missing distance has no value.
            Assert.Equal("< 0.2:01, ≥ 0.2:2 | (No value):3", Buckets(1, null, new GroupingRule { Source = GroupingSource.ClashDistance, Bands = bands }));
            // Two buckets the template names alike are told apart.
            Assert.Equal("L1:0, L1 (2):1, L2:2 | (No value):3", Buckets(1, "{0}", Grid(GridComponent.Level), Property(GroupingSide.A)));
        }

        [Fact]
        public void SearchSetIsSavedAsANativeSetWhoseSearchFindsExactlyTheMatchingItems()
        {
            var doc = WindowsAreaTests.Federation();
            SearchConditionDef Condition(string category, string property, string value) => new SearchConditionDef { Category = category, Property = property, Value = value };
            // The expected finds show that the two groups act as alternatives, while every
            // condition inside a group must hold.
            var def = new SearchSetDefinition
            {
                Name = "Walls and beam 1",
                Groups =
                {
                    new SearchConditionGroup { Conditions = { new SearchConditionDef { Category = "Element", Property = "Category", Value = "walls", IgnoreCase = true } } },
                    new SearchConditionGroup { Conditions = { Condition("Item", "Name", "Beam 1"), Condition("Item", "Source File", "Struct.nwc") } }
                }
            };
            var service = new SearchSetService();
            // Reads the one saved set afresh on each call, so after the overwrite it returns the
            // replacement.
            var set = new Func<SelectionSet>(() => (SelectionSet)service.GetSavedSets(doc).Single());
            // Runs the search stored in the saved set against the document, so the check covers
            // what was saved and not the service's own evaluation.
            string Found() => string.Join(", ", set().Search.FindAll(doc, false).Select(i => i.DisplayName));

            Assert.Equal(1, service.CreateSelectionSets(new[] { def }, doc, false).Created);
            Assert.Equal("Walls and beam 1", set().DisplayName);
            Assert.Equal("Arch.nwc item 0, Arch.nwc item 1, Struct.nwc item 1", Found());
            // A set of that name is left alone unless overwriting is asked for.
            def.Groups.RemoveAt(0);
            // Saving under an existing name without overwrite counts as Skipped; with overwrite
            // the set is replaced, and only the second group's match remains.
            Assert.Equal(1, service.CreateSelectionSets(new[] { def }, doc, false).Skipped);
            Assert.Equal(1, service.CreateSelectionSets(new[] { def }, doc, true).Overwritten);
            Assert.Equal("Struct.nwc item 1", Found());
        }

        [Fact]
        public void SearchOperatorsCompareThePropertyValuesAsTheySay()
        {
            var doc = new Document();
            var root = new ModelItem("Ducts.nwc");
            // A has Category Ducts, width 0.4 and mark D-1; B has lowercase ducts, width 0.8 and
            // mark D-2; C has Pipes, width 0.1 and no Mark property.
            foreach (var (name, category, width, mark) in new[] { ("A", "Ducts", 0.4, "D-1"), ("B", "ducts", 0.8, "D-2"), ("C", "Pipes", 0.1, null) })
            {
                var item = root.Add(new ModelItem(name) { IsObject = true }).SetProperty("Element", "Category", VariantData.FromDisplayString(category)).SetProperty("Element", "Width", VariantData.FromDouble(width));
                if (mark != null) item.SetProperty("Element", "Mark", VariantData.FromDisplayString(mark));
            }
            doc.Models.Add(new Model("Ducts.nwc", root));
            SearchConditionDef C(SearchOperator op, string property, string value = null, bool ignoreCase = false) =>
                new SearchConditionDef { Category = "Element", Property = property, Operator = op, Value = value, IgnoreCase = ignoreCase };
            // Previews a one-group definition and concatenates the display names found, for
            // example "AB".
            string Find(params SearchConditionDef[] conditions) => string.Concat(new SearchSetService().Preview(
                new SearchSetDefinition { Name = "Test", Groups = { new SearchConditionGroup { Conditions = conditions.ToList() } } }, doc).Items.Select(i => i.DisplayName));

            // Equals is case-sensitive unless asked otherwise, so only A matches; with IgnoreCase
            // true, B's lowercase value matches too.
            Assert.Equal("A", Find(C(SearchOperator.Equals, "Category", "Ducts")));
            Assert.Equal("AB", Find(C(SearchOperator.Equals, "Category", "Ducts", true)));
            // NotEquals keeps B, whose lowercase value differs, and C.
            Assert.Equal("BC", Find(C(SearchOperator.NotEquals, "Category", "Ducts")));
            // "uct" appears with the same case in both Ducts and ducts, so Contains finds A and B.
            Assert.Equal("AB", Find(C(SearchOperator.Contains, "Category", "uct")));
            // In the wildcard, * spans any run of characters and ? one character; the capital D
            // excludes B unless case is ignored.
            Assert.Equal("A", Find(C(SearchOperator.Wildcard, "Category", "D*s")));
            Assert.Equal("AB", Find(C(SearchOperator.Wildcard, "Category", "d?cts", true)));
            Assert.Equal("AB", Find(C(SearchOperator.Defined, "Mark")));
            // C alone has no Mark and does have a Category, and both conditions must hold.
            Assert.Equal("C", Find(C(SearchOperator.NotDefined, "Mark"), C(SearchOperator.Defined, "Category")));
            // "0.4" is compared as a number against the Width doubles: strictly greater finds B,
            // and the inclusive form adds A, whose width is exactly 0.4.
            Assert.Equal("B", Find(C(SearchOperator.GreaterThan, "Width", "0.4")));
            Assert.Equal("AB", Find(C(SearchOperator.GreaterThanOrEqual, "Width", "0.4")));
            Assert.Equal("C", Find(C(SearchOperator.LessThan, "Width", "0.4")));
            Assert.Equal("AC", Find(C(SearchOperator.LessThanOrEqual, "Width", "0.4")));
        }

        [Fact]
        public void PropertyMappingSavedForAModelIsAppliedToItsElementsWithTheLevelOverride()
        {
            // Keeps the stored mapping so that finally can put it back, since the manager saves
            // into these shared user settings.
            var settings = LorleVan.Shared.Properties.Settings.Default;
            var saved = settings.PropertyMappingConfig;
            try
            {
                var doc = WindowsAreaTests.Federation();
                // Maps name, element id, category, layer and type to Item and Element properties,
                // for Arch.nwc only.
                PropertyMappingConfig Mapping() => new PropertyMappingConfig
                {
                    ModelFileName = "Arch.nwc", NameIdentifier = new PropertyIdentifier("Item", "Name"), ElementIdIdentifier = new PropertyIdentifier("Item", "GUID"),
                    CategoryIdentifier = new PropertyIdentifier("Element", "Category"), LayerLevelIdentifier = new PropertyIdentifier("Item", "Layer"), TypeIdentifier = new PropertyIdentifier("Element", "Type")
                };
                PropertyMappingManager.SaveConfig(Mapping());
                // The level's override replaces only the field it names, and saving the model's mapping again keeps it.
                PropertyMappingManager.SaveLevelOverride("Arch.nwc", "Level 1", new PropertyMappingConfig { TypeIdentifier = new PropertyIdentifier("Element", "Category") });
                PropertyMappingManager.SaveConfig(Mapping());

                // Takes the first element under the first model's single top-level child.
                var wall = ClashConversionHelper.GetElementProperty(doc.Models.First().RootItem.Children.Single().Children.First());
                // Name, id, category and layer follow the model mapping, while Type reads
                // Element/Category ("Walls") because of the Level 1 override that survived the
                // second save.
                Assert.Equal("Wall 0|g-Arch.nwc0|Walls|Level 1|Walls", string.Join("|", wall.Name, wall.ElementId, wall.Category, wall.Layer, wall.Type));
                // A model with no mapping keeps the item's own name and class.
                var beam = ClashConversionHelper.GetElementProperty(doc.Models.Last().RootItem.Children.Single().Children.First());
                // The element id comes back empty when the model has no mapping.
                Assert.Equal("Struct.nwc item 0|Wall|", string.Join("|", beam.Name, beam.Type, beam.ElementId));
            }
            finally { settings.PropertyMappingConfig = saved; settings.Save(); }
        }
    }
}
