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
using Xunit;

namespace LorleVan.Tests
{
    /// <summary>"Publish Clashes", "Update Clashes" and Run and Publish's publisher, on a stand-in document and the web API stand-in.</summary>
    [Collection("WebApi")]
    public class ClashSetServiceTests
    {
        private readonly DocumentClashTests _tests;
        private readonly Document _doc = new Document();
        private readonly List<string> _testIds;

        public ClashSetServiceTests()
        {
            var root = new ModelItem("Building.nwc");
            var duct = root.Add(new ModelItem("Duct", "Duct") { IsObject = true });
            var beam = root.Add(new ModelItem("Beam", "Beam") { IsObject = true });
            var wall = root.Add(new ModelItem("Wall", "Wall") { IsObject = true });
            _doc.Models.Add(new Model("Building.nwc", root));
            Application.SetActiveDocument(_doc);
            _tests = _doc.GetClash().TestsData;
            var mep = Test("MEP vs STR");
            _tests.TestsAddCopy(mep, new ClashResult("Clash1", duct, beam, new Point3D(1, 2, 3), -0.05));
            _tests.TestsAddCopy(mep, new ClashResultGroup { DisplayName = "Level 2" });
            _tests.TestsAddCopy((ClashResultGroup)mep.Children.Last(), new ClashResult("Clash2", duct, wall, new Point3D(4, 2, 3), -0.02));
            var arc = Test("ARC vs STR");
            _tests.TestsAddCopy(arc, new ClashResult("Clash1", wall, beam, new Point3D(0, 0, 3), -0.1));
            _testIds = new List<string> { mep.Guid.ToString(), arc.Guid.ToString() };
        }

        private ClashTest Test(string name)
        {
            _tests.AddClashTest(new ClashTest { DisplayName = name });
            return (ClashTest)_tests.GetTests().Last();
        }

        private async Task<PreparedPublicationOutcome> PublishAsync(PreparedPublicationRequest request, Action<PreparedPublicationSubmission> submitted = null)
        {
            var publisher = new ClashSetService().ForDocument(_doc);
            var payload = await publisher.CaptureAsync(request, CancellationToken.None, null);
            Assert.Equal(3, payload.ClashCount);
            return await publisher.PublishAsync(request, payload, CancellationToken.None, null, submitted);
        }

        [Fact]
        public async Task TwoTestsArePublishedAsANewClashSetThenAChangedClashIsUpdatedInIt()
        {
            await WebApiFixture.SignInAsync();

            // The picker's private choice (no project) confirms: the web API takes a set with no project.
            var picked = ClashTestCatalog.LoadFromActiveDocument().Where(t => _testIds.Contains(t.Guid)).ToList();
            Assert.True(ClashTestPickerResult.TryConfirm(new ClashTestPickerOptions { Purpose = ClashTestPickerPurpose.Publish }, picked, " Level 2 coordination ", null, out var choice));
            PreparedPublicationSubmission submission = null;
            var created = await PublishAsync(new PreparedPublicationRequest { Name = choice.ClashSetName, ProjectId = choice.ProjectId, TestIds = choice.Tests.Select(t => t.Guid).ToList(), RequestKey = Guid.NewGuid() }, s => submission = s);
            // Run and Publish reads the state by name.
            Assert.Equal(RunPublishState.Completed, (RunPublishState)Enum.Parse(typeof(RunPublishState), created.State));
            Assert.True(submission.Accepted);
            var set = (await Global.ApiClient.GetAllClashSetsAsync()).ClashSetSummaries.Single(s => s.Id == submission.ClashSetId);
            Assert.Equal(3, set.ClashCount);
            Assert.Equal(_testIds.OrderBy(id => id), set.ClashTestGuids.OrderBy(id => id));

            var clash = (ClashResult)((ClashResultGroup)((ClashTest)_tests.GetTests().First()).Children.Last()).Children.Single();
            _tests.TestsEditDisplayName(clash, "Duct through wall");
            var updated = await PublishAsync(new PreparedPublicationRequest { ExistingSetId = set.Id, Name = set.Name, TestIds = _testIds, OverwriteWebGroups = true, RequestKey = Guid.NewGuid() });
            Assert.Equal("Completed", updated.State);
            var csv = Encoding.UTF8.GetString((await Global.ApiClient.ExportClashesAsync(set.Id, new ClashExportRequestDto { Format = "csv" })).Bytes);
            // The clash is changed in place (matched by its guid), not added again.
            Assert.Contains("Duct through wall", csv);
            Assert.Equal(4, csv.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length);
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
            await PublishAsync(new PreparedPublicationRequest { Name = "Web groups", TestIds = _testIds, RequestKey = Guid.NewGuid() }, s => submission = s);
            var clash = ((ClashTest)_tests.GetTests().Last()).Children.OfType<ClashResult>().Single();
            var group = JsonConvert.SerializeObject(new { name = "Wall at beam", memberClashGuids = new[] { clash.Guid.ToString() } });
            Assert.True((await Global.ApiClient.PostAsync($"clash-sets/{submission.ClashSetId}/groups", new StringContent(group, Encoding.UTF8, "application/json"))).IsSuccessStatusCode);

            await GroupSyncCoordinator.SyncGroupsToModelAsync(_doc, submission.ClashSetId, CancellationToken.None);
            var native = ((ClashTest)_tests.GetTests().Last()).Children.OfType<ClashResultGroup>().Single();
            Assert.Equal("Wall at beam", native.DisplayName);
            Assert.Equal(clash.Guid, native.Children.OfType<ClashResult>().Single().Guid);
            Assert.Empty(await Global.ApiClient.GetPendingGroupSyncAsync(submission.ClashSetId, CancellationToken.None));
        }

        [Fact]
        public async Task ARefusedPublicationIsRejectedAndNeverReportedAsSubmitted()
        {
            await WebApiFixture.SignInAsync();
            bool submitted = false;
            var outcome = await PublishAsync(new PreparedPublicationRequest { Name = " ", TestIds = _testIds, RequestKey = Guid.NewGuid() }, s => submitted = true);
            Assert.Equal(RunPublishState.Rejected, (RunPublishState)Enum.Parse(typeof(RunPublishState), outcome.State));
            Assert.False(outcome.Completed);
            Assert.False(submitted);
            Assert.Equal("The clash set needs a name.", outcome.Error);
        }
    }
}
