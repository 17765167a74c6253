/*
 * Publishes native clash tests to the web API as a clash set, updates that set, syncs groups made
 * on the web back into native tests, and checks that bad publications are refused. The constructor
 * builds two tests on one document. MEP vs STR has one top-level clash and one inside a "Level 2"
 * group; ARC vs STR has one clash, which makes three clashes in all. Every element carries an
 * Element/Category property. PublishAsync captures a payload from the document, checks that all
 * three clashes were captured, then publishes it. The tests read the result back through the API
 * client or the server's stored set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using IxlaZo.Chat.Services;
using IxlaZo.Shared;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.RunPublish;
using LorleVan.Shared.Services;
using LorleVan.Shared.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorleVan.Tests
{
    /// <summary>"Publish Clashes", "Update Clashes" and Run and Publish's publisher, on a stand-in document and the web API stand-in.</summary>
    [Collection("WebApi")]
    public class ClashSetServiceTests
    {
        /// <summary>
        /// The document's clash data; tests and clashes are added and edited through it.
        /// </summary>
        private readonly DocumentClashTests _tests;
        private readonly Document _doc = new Document();
        /// <summary>
        /// Guids of both tests, MEP first; every publication here sends them as TestIds.
        /// </summary>
        private readonly List<string> _testIds;
        private readonly LorleVan.WebApiStandIn.WebApiServer _server;

        public ClashSetServiceTests(WebApiFixture fixture)
        {
            _server = fixture.Server;
            var root = new ModelItem("Building.nwc");
            // El adds an object item under the root and gives it an Element/Category property
            // equal to its own name. The properties test expects this property as the first entry
            // uploaded for each element.
            ModelItem El(string category) => root.Add(new ModelItem(category, category) { IsObject = true }).SetProperty("Element", "Category", VariantData.FromDisplayString(category));
            var duct = El("Duct");
            var beam = El("Beam");
            var wall = El("Wall");
            _doc.Models.Add(new Model("Building.nwc", root));
            Application.SetActiveDocument(_doc);
            _tests = _doc.GetClash().TestsData;
            var mep = Test("MEP vs STR");
            _tests.TestsAddCopy(mep, new ClashResult("Clash1", duct, beam, new Point3D(1, 2, 3), -0.05));
            // The group is read back as the test's last child so that Clash2 goes inside it, which
            // gives the publisher a nested clash to walk.
            _tests.TestsAddCopy(mep, new ClashResultGroup { DisplayName = "Level 2" });
            _tests.TestsAddCopy((ClashResultGroup)mep.Children.Last(), new ClashResult("Clash2", duct, wall, new Point3D(4, 2, 3), -0.02));
            var arc = Test("ARC vs STR");
            _tests.TestsAddCopy(arc, new ClashResult("Clash1", wall, beam, new Point3D(0, 0, 3), -0.1));
            _testIds = new List<string> { mep.Guid.ToString(), arc.Guid.ToString() };
        }

        /// <summary>
        /// Adds a test and returns the stored entry, read back as the last test in the collection.
        /// </summary>
        private ClashTest Test(string name)
        {
            _tests.AddClashTest(new ClashTest { DisplayName = name });
            return (ClashTest)_tests.GetTests().Last();
        }

        /// <summary>
        /// Capture must run before publish, because publish sends the payload that capture returns.
        /// The submitted callback receives the submission; the refusal test shows it is not called
        /// when a publication is rejected.
        /// </summary>
        private async Task<PreparedPublicationOutcome> PublishAsync(PreparedPublicationRequest request, Action<PreparedPublicationSubmission> submitted = null)
        {
            var publisher = new ClashSetService().ForDocument(_doc);
            var payload = await publisher.CaptureAsync(request, CancellationToken.None, null);
            // All three clashes, including the one inside the group, are captured for every
            // request made here.
            Assert.Equal(3, payload.ClashCount);
            return await publisher.PublishAsync(request, payload, CancellationToken.None, null, submitted);
        }

        [Fact]
        public async Task TwoTestsArePublishedAsANewClashSetThenAChangedClashIsUpdatedInIt()
        {
            await WebApiFixture.SignInAsync();

            // The picker's private choice (no project) confirms: the web API takes a set with no project.
            var picked = ClashTestCatalog.LoadFromActiveDocument().Where(t => _testIds.Contains(t.Guid)).ToList();
            // The name has spaces around it and the project is null. A true result shows that a
            // set with no project can be confirmed.
            Assert.True(ClashTestPickerResult.TryConfirm(new ClashTestPickerOptions { Purpose = ClashTestPickerPurpose.Publish }, picked, " Level 2 coordination ", null, out var choice));
            PreparedPublicationSubmission submission = null;
            var created = await PublishAsync(new PreparedPublicationRequest { Name = choice.ClashSetName, ProjectId = choice.ProjectId, TestIds = choice.Tests.Select(t => t.Guid).ToList(), RequestKey = Guid.NewGuid() }, s => submission = s);
            // Run and Publish reads the state by name.
            Assert.Equal(RunPublishState.Completed, (RunPublishState)Enum.Parse(typeof(RunPublishState), created.State));
            // Accepted shows the server took the submission, and its ClashSetId is used to find
            // the new set.
            Assert.True(submission.Accepted);
            var set = (await Global.ApiClient.GetAllClashSetsAsync()).ClashSetSummaries.Single(s => s.Id == submission.ClashSetId);
            // The set counts all three clashes from both tests.
            Assert.Equal(3, set.ClashCount);
            // Both sides are sorted, so the order the guids come back in does not matter.
            Assert.Equal(_testIds.OrderBy(id => id), set.ClashTestGuids.OrderBy(id => id));

            // The first test's last child is the Level 2 group, and its only clash is Clash2, the
            // duct–wall clash.
            var clash = (ClashResult)((ClashResultGroup)((ClashTest)_tests.GetTests().First()).Children.Last()).Children.Single();
            _tests.TestsEditDisplayName(clash, "Duct through wall");
            // ExistingSetId turns this publication into an update of the same set, with
            // OverwriteWebGroups set on the request.
            var updated = await PublishAsync(new PreparedPublicationRequest { ExistingSetId = set.Id, Name = set.Name, TestIds = _testIds, OverwriteWebGroups = true, RequestKey = Guid.NewGuid() });
            Assert.Equal("Completed", updated.State);
            var csv = Encoding.UTF8.GetString((await Global.ApiClient.ExportClashesAsync(set.Id, new ClashExportRequestDto { Format = "csv" })).Bytes);
            // The clash is changed in place (matched by its guid), not added again.
            Assert.Contains("Duct through wall", csv);
            // Four non-empty CRLF lines, one more than the three clashes, show that the rename did
            // not add a row.
            Assert.Equal(4, csv.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length);
        }

        [Fact]
        public async Task PublishingUploadsTheGridAndElementPropertiesAndTheCloudLocatesEachClash()
        {
            await WebApiFixture.SignInAsync();
            // Grid lines A and B run north at x 0 and 5, lines 1 and 2 east at y 0 and 5.
            GridLine Line(string name, double x0, double y0, double x1, double y1) => new GridLine(name, new GridSegment(new Point3D(x0, y0, 0), new Point3D(x1, y1, 0)));
            var grid = new GridSystem("Grid", new[] { new GridLevel("L1", 0) }, new[] { Line("A", 0, -5, 0, 10), Line("B", 5, -5, 5, 10), Line("1", -5, 0, 10, 0), Line("2", -5, 5, 10, 5) });
            _doc.Grids.Systems.Add(grid);
            _doc.Grids.ActiveSystem = grid;

            // No context or matrix is chosen, which is why those steps are reported as skipped
            // below.
            var outcome = await PublishAsync(new PreparedPublicationRequest { Name = "Located", TestIds = _testIds, RequestKey = Guid.NewGuid() });
            // The outcome parts are joined in a fixed order: grid, properties, locations, context,
            // matrix, analysis. The grid is one level with four lines, and properties and locating
            // cover all 3 clashes.
            Assert.Equal("1 levels, 4 lines | 3 clashes | started for 3 clashes | skipped: not chosen | skipped: no matrix assigned | skipped: no matrix assigned",
                string.Join(" | ", outcome.Grid, outcome.Properties, outcome.Locations, outcome.Context, outcome.Matrix, outcome.Analysis));
            Assert.Empty(outcome.Warnings);

            // StoredClashSet returns the JSON the server kept, so the checks below look at what
            // was actually uploaded.
            var set = _server.StoredClashSet(outcome.Submission.ClashSetId);
            Assert.Equal(4, set["grid"]["lines"].Count());
            var clashes = set["clashes"].ToList();
            // One properties entry per clash, holding its elements' properties.
            Assert.Equal(clashes.Select(c => (string)c["clashGuid"]).OrderBy(g => g), ((JObject)set["properties"]).Properties().Select(p => p.Name).OrderBy(g => g));
            // Element A's first property is the Category that El set.
            Assert.All(((JObject)set["properties"]).PropertyValues(), p => Assert.Equal("Category", (string)p["elementA"][0]["name"]));
            // Each clash is located at the grid crossing nearest its point.
            Assert.Equal(new[] { "A-1", "A-1", "B-1" }, clashes.Select(c => (string)c["gridLocation"]).OrderBy(l => l));
        }

        /// <summary>
        /// "Sync Clashes" as far as it runs below its window: a group made on the web is applied to
        /// the native test and reported back. (The server's status, priority and contact are written
        /// into each result by ClashSyncWorkspaceView itself, which this machine can't run.)
        /// </summary>
        [Fact]
        public async Task AGroupMadeOnTheWebIsSyncedIntoTheNativeTestAndNoLongerPending()
        {
            await WebApiFixture.SignInAsync();
            PreparedPublicationSubmission submission = null;
            // Publishing first gives the web a set whose clashes a group can name.
            await PublishAsync(new PreparedPublicationRequest { Name = "Web groups", TestIds = _testIds, RequestKey = Guid.NewGuid() }, s => submission = s);
            // The ARC test's single top-level clash is the one placed in the web group.
            var clash = ((ClashTest)_tests.GetTests().Last()).Children.OfType<ClashResult>().Single();
            var group = JsonConvert.SerializeObject(new { name = "Wall at beam", memberClashGuids = new[] { clash.Guid.ToString() } });
            Assert.True((await Global.ApiClient.PostAsync($"clash-sets/{submission.ClashSetId}/groups", new StringContent(group, Encoding.UTF8, "application/json"))).IsSuccessStatusCode);

            // After the sync, the ARC test must hold exactly one native group named after the web
            // group and holding the same clash, and the server must list nothing pending for the
            // set.
            await GroupSyncCoordinator.SyncGroupsToModelAsync(_doc, submission.ClashSetId, CancellationToken.None);
            var native = ((ClashTest)_tests.GetTests().Last()).Children.OfType<ClashResultGroup>().Single();
            Assert.Equal("Wall at beam", native.DisplayName);
            Assert.Equal(clash.Guid, native.Children.OfType<ClashResult>().Single().Guid);
            Assert.Empty(await Global.ApiClient.GetPendingGroupSyncAsync(submission.ClashSetId, CancellationToken.None));

            // A clash moved on the web from a synced group into a new one: the new group gets its own
            // native group instead of taking over the one the old group still owns.
            var mep = (ClashTest)_tests.GetTests().First();
            // After publishing, the MEP test still has Clash1 at top level and Clash2 in the Level
            // 2 group. Through NavGroupGuid below, that group is treated as owned by web group
            // "old".
            var owned = mep.Children.OfType<ClashResultGroup>().Single();
            var (kept, moved) = (mep.Children.OfType<ClashResult>().Single(), owned.Children.OfType<ClashResult>().Single());
            // Web group "new" has no NavGroupGuid and claims the clash now in "owned". Web group
            // "old" names "owned" as its native group and now claims only the top-level clash.
            new ClashGroupingService().ApplyExplicit(_doc, new[] { mep }, new[]
            {
                new PendingGroupSyncDto { WebGroupId = "new", Name = "Duct at wall", MemberClashGuids = { moved.Guid.ToString() } },
                new PendingGroupSyncDto { WebGroupId = "old", Name = "Duct at beam", NavGroupGuid = owned.Guid.ToString(), MemberClashGuids = { kept.Guid.ToString() } },
            });
            // Expected: "owned" is renamed "Duct at beam" and holds kept, and a new group "Duct at
            // wall" holds moved. The text is sorted, so the order of the groups doesn't matter.
            Assert.Equal(new[] { "Duct at beam: " + kept.Guid, "Duct at wall: " + moved.Guid },
                ((ClashTest)_tests.GetTests().First()).Children.OfType<ClashResultGroup>().Select(g => g.DisplayName + ": " + string.Join(",", g.Children.OfType<ClashResult>().Select(r => r.Guid))).OrderBy(g => g));
        }

        [Fact]
        public async Task ARefusedPublicationIsRejectedAndNeverReportedAsSubmitted()
        {
            await WebApiFixture.SignInAsync();
            bool submitted = false;
            // A name made only of a space counts as no name.
            var outcome = await PublishAsync(new PreparedPublicationRequest { Name = " ", TestIds = _testIds, RequestKey = Guid.NewGuid() }, s => submitted = true);
            Assert.Equal(RunPublishState.Rejected, (RunPublishState)Enum.Parse(typeof(RunPublishState), outcome.State));
            Assert.False(outcome.Completed);
            Assert.False(submitted);
            Assert.Equal("The clash set needs a name.", outcome.Error);

            // A matrix the server doesn't offer is refused before anything is sent.
            var unknownMatrix = await PublishAsync(new PreparedPublicationRequest { Name = "Matrix", TestIds = _testIds, RequestKey = Guid.NewGuid(), MatrixChoiceMode = "Selected", SelectedMatrixId = "no-such-matrix" }, s => submitted = true);
            Assert.Equal("Rejected", unknownMatrix.State);
            Assert.False(submitted);
            Assert.StartsWith("This matrix is unavailable", unknownMatrix.Error);
        }
    }
}
