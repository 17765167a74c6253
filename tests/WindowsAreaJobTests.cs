/*
 * Drives the windows' jobs end to end against a built Navisworks document and the signed-in web
 * API: coordination setup connecting a federation and rescanning it, the clash test manager
 * creating, running, copying and deleting a test, and title review generating, applying and
 * restoring clash titles. Jobs that need element data run inside WithMappedSourcesAsync, which
 * saves property mappings for both models, confirms their sources and only then awaits the job.
 * The manager and title tests start from FederationWithTest, which adds one saved set per model
 * and one clash test between them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using IxlaZo.Shared;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Models;
using LorleVan.Shared.RunPublish;
using LorleVan.Shared.SearchSets;
using LorleVan.Shared.Services;
using LorleVan.Shared.Windows;
using Xunit;

namespace LorleVan.Tests
{
    /// <summary>The windows' jobs on a stand-in document (and the web API stand-in); they share the active document and the operation gate, so they run alone.</summary>
    [Collection("WebApi")]
    public class WindowsAreaJobTests
    {
        /// <summary>
        /// Runs the job with both models' element properties mapped and their sources confirmed (the
        /// model's name as its discipline), putting the saved property mappings back afterwards.
        /// </summary>
        private static async Task WithMappedSourcesAsync(Document doc, Func<Task> job)
        {
            // Read before any mapping is saved below, so the finally block can write the user's
            // mappings back even when a save or the job throws.
            var savedMappings = LorleVan.Shared.Properties.Settings.Default.PropertyMappingConfig;
            try
            {
                // The file names match the two models Federation builds, and every identifier
                // names a property Federation sets on each element, so names, ids, categories,
                // layers and types all resolve.
                foreach (var file in new[] { "Arch.nwc", "Struct.nwc" })
                    PropertyMappingManager.SaveConfig(new PropertyMappingConfig
                    {
                        ModelFileName = file, NameIdentifier = new PropertyIdentifier("Item", "Name"), ElementIdIdentifier = new PropertyIdentifier("Item", "GUID"),
                        CategoryIdentifier = new PropertyIdentifier("Element", "Category"), LayerLevelIdentifier = new PropertyIdentifier("Item", "Layer"), TypeIdentifier = new PropertyIdentifier("Element", "Type")
                    });
                // Refreshed for the local project before CurrentDraft is read, so the draft
                // changed and saved below belongs to that project.
                await NavisworksAssignmentContext.RefreshAsync(NavisworksAssignmentContext.LocalProjectId);
                var mapping = NavisworksAssignmentContext.CurrentDraft;
                // Each scanned source is labelled with its display name, and its discipline is
                // that name without the extension, so "Arch.nwc" becomes "Arch"; these disciplines
                // reappear in the inventory checked by the setup test.
                mapping.Sources = CoordinationModelScanner.EnumerateSources(doc).Select(x => new ModelSourceAssignment
                {
                    SourceId = x.Descriptor.SourceId, SourceFileName = x.Descriptor.DisplayName,
                    SourceLabelBinding = new ModelLabelBinding { Mode = ModelLabelBindingMode.TypedValue, Value = x.Descriptor.DisplayName },
                    DisciplineBinding = new ModelLabelBinding { Mode = ModelLabelBindingMode.TypedValue, Value = Path.GetFileNameWithoutExtension(x.Descriptor.DisplayName) }
                }).ToList();
                var saved = await NavisworksAssignmentContext.SaveAsync(mapping);
                // The job only runs once the mapping reports Ready; a failed assertion here still
                // restores the mappings in finally.
                Assert.Equal(ModelSourceMappingOperationState.Ready, saved.State);
                await job();
            }
            finally { LorleVan.Shared.Properties.Settings.Default.PropertyMappingConfig = savedMappings; LorleVan.Shared.Properties.Settings.Default.Save(); }
        }

        [Fact]
        public async Task CoordinationSetupConnectsTheFederationOnceAndRescansItAfterwards()
        {
            // Signing in comes first because the setup creates its profile and matrix through this
            // client.
            var api = await WebApiFixture.SignInAsync();
            var doc = WindowsAreaTests.Federation();
            await WithMappedSourcesAsync(doc, () => ConnectCoordinationSetupAsync(api, doc));
        }

        private static async Task ConnectCoordinationSetupAsync(ApiClient api, Document doc)
        {
            // A binding store on a new temp file holds no binding yet, so the first Load sees an
            // unconnected federation; the second presenter reuses the same store, which is how it
            // finds the connection.
            var store = new CoordinationProfileBindingStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));
            var setup = new CoordinationSetupPresenter(doc, api, store);
            setup.Load();
            // One source per model: Arch.nwc and Struct.nwc.
            Assert.Equal(2, setup.SourceCount);
            Assert.Equal("04  CREATE", setup.Presentation.FinalRailLabel);
            await setup.ConnectAsync("Tower", null, null, null, CancellationToken.None);
            // Federation gives Struct's elements the category "Framing" and Arch's "Walls", so
            // each class is paired with the discipline of the model it comes from.
            Assert.Equal("Framing/Struct Walls/Arch", string.Join(" ", setup.Inventory.Select(e => e.ClassName + "/" + e.Discipline)));
            var matrixId = setup.Profile.DefaultMatrixId;
            // Three rules are every unordered pair of the two classes, self pairs included:
            // Framing/Framing, Framing/Walls, Walls/Walls.
            Assert.Equal(3, (await api.GetMatrixByIdAsync(matrixId)).Rules.Count);   // generated over the scanned classes

            // The package holds a class-conditioned search set per class, scoped to its source, and a
            // test per rule; each search finds exactly its class's elements. (Installing goes through
            // the executor, whose UI-thread check needs WPF, so the plan is made by its planner here.)
            var package = await setup.LoadPackageAsync(CancellationToken.None);
            // Sorted by name so the check does not depend on the order the package lists its
            // tests.
            Assert.Equal("Framing vs Framing, Framing vs Walls, Walls vs Walls", string.Join(", ", package.ClashTests.Select(t => t.Name).OrderBy(n => n)));
            foreach (var set in package.SearchSets)
            {
                var found = SearchSetBuilder.BuildSearch(CoordinationMaterializationMapper.ToSearchSet(set), doc).FindAll(doc, false);
                // Two per class because each model holds two elements, all sharing one category.
                Assert.Equal(2, found.Count);
                Assert.All(found, item => Assert.Equal(set.Name, item.PropertyCategories.FindPropertyByDisplayName("Element", "Category").Value.ToDisplayString()));
            }
            var plan = CoordinationReconciliationPlanner.Plan(CoordinationSearchScopes.Expand(package), null, null);
            // Five creations: the two class search sets plus the three clash tests.
            Assert.Equal(5, plan.Count(CoordinationReconcileAction.Create));

            // Opened again, the federation is found connected: the same setup is rescanned and keeps its matrix.
            var again = new CoordinationSetupPresenter(doc, api, store);
            again.Load();
            Assert.Equal(setup.Profile.Id, again.Binding.ProfileId);
            // The rail label turns from CREATE to UPDATE once the stored binding is found.
            Assert.Equal("04  UPDATE", again.Presentation.FinalRailLabel);
            // No name is given this time; the bound profile is rescanned instead of a new one
            // being made.
            await again.ConnectAsync(null, null, null, null, CancellationToken.None);
            Assert.Equal(setup.Profile.Id, again.Profile.Id);
            Assert.Equal(matrixId, again.Profile.DefaultMatrixId);
            Assert.True(again.Profile.Revision > setup.Profile.Revision);
            // Rescanning left exactly one profile named "Tower" on the server.
            Assert.Single(await api.GetCoordinationModelProfilesAsync(), p => p.Name == "Tower");
        }

        /// <summary>The federation with a saved set per model, and one clash test between them created through the manager.</summary>
        private static (Document Doc, ClashTestManagerPresenter Manager, ClashTestDefinitionSnapshot Test) FederationWithTest()
        {
            var doc = WindowsAreaTests.Federation();
            // Each set matches elements whose "Source File" equals the model file, a property
            // Federation sets on every element.
            SearchSetDefinition Set(string name, string file) => new SearchSetDefinition { Name = name, Groups = { new SearchConditionGroup { Conditions = { new SearchConditionDef { Category = "Item", Property = "Source File", Value = file } } } } };
            new SearchSetService().CreateSelectionSets(new[] { Set("Arch", "Arch.nwc"), Set("Struct", "Struct.nwc") }, doc, false);
            // Create mode with an empty scope, so the manager's list starts empty and holds only
            // tests made here.
            var manager = new ClashTestManagerPresenter(new ClashTestManagerOptions { Mode = ClashTestManagerMode.Create, ScopeTestIds = new Guid[0] });
            manager.Load(doc);
            var draft = manager.NewDraft();
            draft.SetAId = manager.SavedSets.Single(x => x.Name == "Arch").Id;
            draft.SetBId = manager.SavedSets.Single(x => x.Name == "Struct").Id;
            return (doc, manager, manager.Save(doc, draft));
        }

        [Fact]
        public void ClashTestIsCreatedRunCopiedAndDeletedInTheManager()
        {
            // Each call builds a fresh federation, so no earlier test's clash data is present.
            var (doc, manager, test) = FederationWithTest();
            Assert.Equal("Clash test", Assert.Single(manager.Tests).Name);   // the empty scope now holds the new test

            // The random id matches no test, which is what yields the second outcome, Missing.
            var queue = manager.StartRun(new[] { test.Id, Guid.NewGuid() });
            // Each RunNext call handles one queued id and returns false once the queue is done.
            while (manager.RunNext(doc, queue)) { }
            Assert.Equal("Succeeded Missing", string.Join(" ", queue.Outcomes.Select(o => o.Kind)));
            // Arch boxes span x 0–1 and 3–4, Struct boxes 0.5–1.5 and 3.5–4.5, so only item 0 with
            // item 0 and item 1 with item 1 overlap.
            Assert.Equal(2, manager.Tests.Single().ResultCount);   // the two overlapping wall/beam pairs

            var copy = manager.Copy(doc, test.Id);
            Assert.Equal("Clash test (copy)", copy.Name);
            Assert.Equal(test.SetAId, copy.SetAId);
            // A change is refused while another operation holds the gate.
            using (RunPublishOperationGate.TryEnter())
                Assert.Throws<InvalidOperationException>(() => manager.Delete(doc, new[] { copy.Id }));
            // Delete returns how many tests it removed.
            Assert.Equal(2, manager.Delete(doc, new[] { test.Id, copy.Id }));
            Assert.Empty(manager.Tests);
            // The document's own clash data is empty too, not just the manager's list.
            Assert.Empty(NavCompat.GetTests(doc.GetClash().TestsData));
        }

        [Fact]
        public async Task TitleReviewGeneratesAppliesTheAcceptedTitlesAndRestoresThem()
        {
            var api = await WebApiFixture.SignInAsync();
            var (doc, manager, created) = FederationWithTest();
            await WithMappedSourcesAsync(doc, () => ReviewTitlesAsync(api, doc, manager, created));
        }

        private static async Task ReviewTitlesAsync(ApiClient api, Document doc, ClashTestManagerPresenter manager, ClashTestDefinitionSnapshot created)
        {
            // The test is run first so it has the two clash results whose titles are generated.
            var queue = manager.StartRun(new[] { created.Id });
            while (manager.RunNext(doc, queue)) { }

            var naming = new NamingStandardService();
            var standard = naming.GetNamingStandards().First();
            // DocumentPathKey and the file name come from the federation's temp path.
            var settings = new ClashUpdateService.TitleRunSettings { SelectedNaming = standard.Name, SelectedNamingSample = standard.Example, TitleScope = ClashTitleScope.IndividualOnly, UpdateClashOption = UpdateClashOption.ByTitle, DocumentPathKey = doc.FileName, NavisworksFileName = Path.GetFileName(doc.FileName) };
            var review = new TitleReviewPresenter(new TitleGenerationSession(null), new ClashUpdateService(api, naming, new RemoteClashTitleProvider(api)), settings, showApply: true);
            var test = NavCompat.GetTests(doc.GetClash().TestsData).OfType<ClashTest>().Single();
            await review.GenerateAsync(new[] { test }, CancellationToken.None);
            var rows = review.Session.Rows;
            // One generated title per clash result.
            Assert.Equal(2, review.Session.GeneratedCount);
            Assert.All(rows, r => Assert.True(r.Accepted));

            // The rejected row is left out of applying, and the first row's title is replaced by
            // hand.
            review.Reject(new[] { rows[1] });
            rows[0].UserTitle = "Wall 0 hits Beam 0";
            var outcome = await review.ApplyAsync();
            // Only the accepted row was applied.
            Assert.Equal(1, outcome.Applied);
            var results = test.Children.OfType<ClashResult>().ToList();
            Assert.Equal("Wall 0 hits Beam 0", results.Single(r => r.Guid == rows[0].Request.Guid).DisplayName);
            // The rejected result keeps its original title.
            Assert.Equal(rows[1].OriginalTitle, results.Single(r => r.Guid == rows[1].Request.Guid).DisplayName);

            // Restoring puts back the one title that was applied.
            Assert.Equal(1, (await review.RestoreAsync()).Applied);
            Assert.Equal(rows[0].OriginalTitle, results.Single(r => r.Guid == rows[0].Request.Guid).DisplayName);
        }
    }
}
