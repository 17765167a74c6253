/*
 * Unit tests for the Run and Publish building blocks that sign in nowhere: the single-holder
 * operation gate, binary glTF building for context and clash meshes, spatial partitioning and
 * triangle budgeting of context models, the context manifest diff, and the context library
 * planner. They also cover the library store and the recovery store, which both keep their state
 * on disk across a reopen. The store tests each work in a fresh temporary directory and delete it
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LorleVan.Shared.ContextLibrary;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Models;
using LorleVan.Shared.RunPublish;
using LorleVan.Shared.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorleVan.Tests
{
    public class ContextRunPublishTests
    {
        [Fact]
        public void OperationGateRefusesASecondHolderUntilReleased()
        {
            // TryEnter returns a lease while the gate is free, and null while another lease holds
            // it.
            var first = RunPublishOperationGate.TryEnter();
            Assert.NotNull(first);
            Assert.True(RunPublishOperationGate.IsHeld);
            Assert.Null(RunPublishOperationGate.TryEnter());
            first.Dispose();
            Assert.False(RunPublishOperationGate.IsHeld);
            // The using block releases the second lease at its end, which the final IsHeld check
            // confirms.
            using (var second = RunPublishOperationGate.TryEnter())
            {
                Assert.NotNull(second);
                // A stale lease disposed again must not free the new holder.
                first.Dispose();
                Assert.True(RunPublishOperationGate.IsHeld);
            }
            Assert.False(RunPublishOperationGate.IsHeld);
        }

        [Fact]
        public void ContextGlbIsAValidBinaryGltfOfTheWholeTriangles()
        {
            // Two triangles in millimetres, plus one whose third corner does not exist.
            var mesh = new ContextMesh { Positions = new float[] { 0, 0, 0, 1000, 0, 0, 1000, 2000, 0, 0, 2000, 3000 }, Indices = new uint[] { 0, 1, 2, 0, 2, 3, 0, 1, 9 } };
            // A scale of 0.001 turns millimetres into metres, so the corner (1000, 2000, 3000)
            // becomes (1, 2, 3).
            var built = ContextGlbBuilder.Build(new[] { mesh }, 0.001);
            var b = built.Bytes;
            // Triangle (0, 1, 9) points past the four vertices, so it is dropped and two triangles
            // remain.
            Assert.Equal(2, built.TriangleCount);
            Assert.Equal(new[] { 0.0, 0, 0 }, built.BoundsMinWorldMeters);
            Assert.Equal(new[] { 1.0, 2, 3 }, built.BoundsMaxWorldMeters);
            // The anchor is the centre of the bounds: ((0+1)/2, (0+2)/2, (0+3)/2) = (0.5, 1, 1.5).
            Assert.Equal(new[] { 0.5, 1, 1.5 }, built.AnchorWorldMeters);
            Assert.Equal("glTF", Encoding.ASCII.GetString(b, 0, 4));
            // After the magic come the version (2) and then the total file length, as the GLB
            // header lays them out.
            Assert.Equal(2u, BitConverter.ToUInt32(b, 4));
            Assert.Equal((uint)b.Length, BitConverter.ToUInt32(b, 8));
            // The JSON chunk header follows the 12-byte file header: its length is at byte 12 and
            // its type at byte 16.
            int jsonLength = (int)BitConverter.ToUInt32(b, 12);
            Assert.Equal("JSON", Encoding.ASCII.GetString(b, 16, 4));
            // The binary chunk starts after 20 header bytes plus the JSON data. Its length is at
            // binAt and its type at binAt+4.
            int binAt = 20 + jsonLength;
            // GLB chunk lengths must be multiples of four.
            Assert.Equal(0, jsonLength % 4);
            Assert.Equal("BIN\0", Encoding.ASCII.GetString(b, binAt + 4, 4));
            Assert.Equal(b.Length, binAt + 8 + (int)BitConverter.ToUInt32(b, binAt));
            var json = JObject.Parse(Encoding.UTF8.GetString(b, 20, jsonLength));
            var primitive = json["meshes"][0]["primitives"][0];
            Assert.Equal(4, (int)json["accessors"][(int)primitive["attributes"]["POSITION"]]["count"]);
            Assert.Equal(6, (int)json["accessors"][(int)primitive["indices"]]["count"]);
            // 4 positions × 3 floats × 4 bytes = 48, plus 6 indices × 4 bytes = 24, for a buffer
            // of 72 bytes.
            Assert.Equal(4 * 12 + 6 * 4, (int)json["buffers"][0]["byteLength"]);
            // Two indices can't form a triangle, so there is nothing to build and Build returns
            // null.
            Assert.Null(ContextGlbBuilder.Build(new[] { new ContextMesh { Positions = new float[9], Indices = new uint[] { 0, 1 } } }, 1));
        }

        [Fact]
        public void ClashGlbKeepsBothItemsWithTheirNormalsAndHash()
        {
            var a = new MeshData { Positions = new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, Normals = new float[] { 0, 0, 2, 0, 0, 2, 0, 0, 2 }, Indices = new uint[] { 0, 1, 2 } };
            var b = new MeshData { Positions = new float[] { 0, 0, 5, 1, 0, 5, 0, 1, 5 }, Indices = new uint[] { 0, 1, 2 } };
            var built = ClashGlbBuilder.Build(a, b, new UnitConverter(Autodesk.Navisworks.Api.Units.Meters));
            // The JSON chunk is read from the same offsets as in the context GLB test.
            var json = JObject.Parse(Encoding.UTF8.GetString(built.Bytes, 20, (int)BitConverter.ToUInt32(built.Bytes, 12)));
            Assert.Equal(2, json["meshes"].Count());
            // Only mesh a has normals, so only the first primitive carries a NORMAL attribute.
            Assert.NotNull(json["meshes"][0]["primitives"][0]["attributes"]["NORMAL"]);
            Assert.Null(json["meshes"][1]["primitives"][0]["attributes"]["NORMAL"]);
            Assert.Equal(2, built.TriangleCount);
            Assert.Equal(64, built.ContentHash.Length);
            // A null first mesh gives null rather than a file with one mesh.
            Assert.Null(ClashGlbBuilder.Build(null, new MeshData(), new UnitConverter(Autodesk.Navisworks.Api.Units.Meters)));
        }

        [Fact]
        public void SpatialPartitionSplitsLargeBandsIntoStableCellsThatCoverEveryTriangle()
        {
            // 1000 triangles with centroids on a 100 × 10 grid: x = i mod 100, y = i div 100.
            var triangles = Enumerable.Range(0, 1000).Select(i => new SpatialTriangle { Index = i, CentroidXMetres = i % 100, CentroidYMetres = i / 100 }).ToList();
            // The byte budget equals 300 triangles, so no cell may hold more than 300.
            var cells = ContextSpatialPartitioner.Partition(triangles, 300 * ContextGlbBuilder.BytesPerTriangle, 100, 16);
            Assert.All(cells, c => Assert.True(c.TriangleIndices.Count <= 300));
            // The sorted indices equal 0..999, so every triangle ends up in exactly one cell.
            Assert.Equal(Enumerable.Range(0, 1000), cells.SelectMany(c => c.TriangleIndices).OrderBy(i => i));
            // Partitioning the reversed list gives the same keys in the same order, so the cells
            // don't depend on input order.
            Assert.Equal(cells.Select(c => c.SpatialKey), ContextSpatialPartitioner.Partition(triangles.AsEnumerable().Reverse().ToList(), 300 * ContextGlbBuilder.BytesPerTriangle, 100, 16).Select(c => c.SpatialKey));
            // Capped by the cell count, and the current band leaves one cell to each band after it.
            Assert.Equal(2, ContextSpatialPartitioner.Partition(triangles, ContextGlbBuilder.BytesPerTriangle, 100, 2).Count);
            // Read the way the comment above puts it: 5 cells with 2 bands after the current one
            // leave 5 − 2 = 3 for it, while 2 cells with 4 bands after it still give the current
            // band 1.
            Assert.Equal(3, ContextSpatialPartitioner.CellsAvailableToCurrentBand(5, 2));
            Assert.Equal(1, ContextSpatialPartitioner.CellsAvailableToCurrentBand(2, 4));
        }

        [Fact]
        public void ContextBudgetKeepsSmallModelsWholeAndDropsSmallDetailFirst()
        {
            // The budget is 20100 triangles. A (100) fits and is kept whole. The remaining 20000
            // is split between B and C in proportion 15000 : 25000 = 3 : 5, giving 7500 and 12500.
            var budget = ContextPublishPlanner.AllocateBudget(new List<(string, long)> { ("A", 100), ("B", 15000), ("C", 25000) }, 20100 * ContextGlbBuilder.BytesPerTriangle);
            Assert.Equal(100, budget["A"]);
            Assert.Equal(7500, budget["B"]);
            Assert.Equal(12500, budget["C"]);
            var fragments = new List<ContextFragmentInfo> { new ContextFragmentInfo { Index = 0, TriangleCount = 60, BboxVolume = 1 },
                new ContextFragmentInfo { Index = 1, TriangleCount = 50, BboxVolume = 100 }, new ContextFragmentInfo { Index = 2, TriangleCount = 40, BboxVolume = 10 } };
            // With 100 triangles, fragment 1 (volume 100, 50 triangles) and fragment 2 (volume 10,
            // 40 triangles) fit for 90 in total. Fragment 0, with the smallest volume, would push
            // the total past 100. The result is listed by index.
            Assert.Equal(new[] { 1, 2 }, ContextPublishPlanner.FitToBudget(fragments, 100));
            // With 150 triangles, 60 + 50 + 40 = 150 fits exactly, so every fragment is kept.
            Assert.Equal(new[] { 0, 1, 2 }, ContextPublishPlanner.FitToBudget(fragments, 150));
        }

        [Fact]
        public void ContextDiffKeepsUnchangedModelsAndDeletesTilesOfChangedOrDroppedOnes()
        {
            var old = new ContextManifest
            {
                SourceModels = new List<ContextManifestSourceModel> { new ContextManifestSourceModel { Name = "A", Fingerprint = "1", TileKeys = { "a1" } },
                    new ContextManifestSourceModel { Name = "B", Fingerprint = "2", TileKeys = { "b1" } }, new ContextManifestSourceModel { Name = "C", Fingerprint = "3", TileKeys = { "c1" } } },
                Tiles = new List<ContextManifestTile> { new ContextManifestTile { Key = "a1", SourceModel = "A" }, new ContextManifestTile { Key = "b1", SourceModel = "B" }, new ContextManifestTile { Key = "c1", SourceModel = "C" } }
            };
            // Names match without regard to case. "a" with fingerprint 1 matches A and is
            // unchanged. B's fingerprint changed from 2 to 9, so B is exported and its tile b1
            // deleted. D is new and is exported. C is gone, so c1 is deleted.
            var plan = ContextPublishPlanner.Diff(old, new List<(string, string)> { ("a", "1"), ("B", "9"), ("D", "4") });
            Assert.Equal(new[] { "a" }, plan.UnchangedModels);
            Assert.Equal(new[] { "B", "D" }, plan.ModelsToExport);
            Assert.Equal(new[] { "b1", "c1" }, plan.TileKeysToDelete.OrderBy(k => k));
        }

        [Fact]
        public void LibraryPlannerAddsReusesOrReplacesAndKeepsProjectsApart()
        {
            var source = new NativeContextSource { SourceKey = "k", Name = "Arch", Fingerprint = "f1" };
            var asset = new ContextLibraryAsset { Id = "x", SourceBinding = "k", Fingerprint = "f1", ActiveVersion = 3 };
            var usage = new ContextLibraryUsage { AssetRevision = 7, UsageRevision = 8, ClashSets = { new ContextLibraryUsageSet { ClashSetId = "s1" } } };
            // With no asset bound, the planner chooses Create. An asset with the same source
            // binding and fingerprint is reused.
            Assert.Equal(ContextLibraryAction.Create, ContextLibraryPlanner.Review(source, null, null, null).Action);
            Assert.Equal(ContextLibraryAction.Reuse, ContextLibraryPlanner.Review(source, asset, usage, null).Action);
            asset.Fingerprint = "f0";
            // A changed fingerprint gives Replace. The entry carries the asset id, the asset and
            // usage revisions that were reviewed, the clash sets using the asset, and a new
            // request id that parses as a GUID.
            var entry = ContextLibraryPlanner.Review(source, asset, usage, null);
            Assert.Equal(ContextLibraryAction.Replace, entry.Action);
            Assert.Equal(("x", 7L, 8L, "s1"), (entry.AssetId, entry.ReviewedAssetRevision.Value, entry.ReviewedUsageRevision.Value, entry.UsedBy.Single().ClashSetId));
            Assert.True(Guid.TryParse(entry.RequestId, out _));
            // The same review with "p2" as the last argument throws, where null did not.
            Assert.Throws<InvalidOperationException>(() => ContextLibraryPlanner.Review(source, asset, usage, "p2"));
        }

        [Fact]
        public void ContextUploadJournalTilesAndBindingsSurviveARestart()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var scope = NativeContextIdentity.Scope("u", "prod", null, "fed");
            var request = Guid.NewGuid().ToString();
            var store = new ContextLibraryStore(dir);
            store.Save(new ContextLibraryJournalRecord { ScopeKey = scope, ExportComplete = true, Reservation = new NativeContextReservation { RequestId = request, Frame = new NativeContextFrame { FederationId = "fed" } } });
            store.WriteTile(scope, request, "tile/1", new byte[] { 1, 2, 3 });
            store.Bind(scope, "personal:", "k", "asset-1");
            // A second store on the same directory must read everything back from disk, as after a
            // restart.
            var reopened = new ContextLibraryStore(dir);
            // Pending returns the journal record saved above, with its reservation frame intact.
            Assert.Equal("fed", reopened.Pending(scope).Single().Reservation.Frame.FederationId);
            Assert.Equal(new byte[] { 1, 2, 3 }, reopened.ReadTile(scope, request, "tile/1"));
            Assert.Equal("asset-1", reopened.GetBinding(scope, "personal:", "k"));
            // A scope built with "org" instead of null is a different scope, so the binding made
            // under the first is not found.
            Assert.Null(reopened.GetBinding(NativeContextIdentity.Scope("u", "prod", "org", "fed"), "personal:", "k"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void PublicationRecoveryIsWrittenRestoredAndClearedOnlyForItsRequest()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var store = new RunPublishRecoveryStore(dir);
            var key = Guid.NewGuid();
            var plan = new RunPublishPlan { BatchId = "b1" };
            var destination = new RunPublishDestination { Name = "Tower", RequestKey = key };
            store.Save("scope", destination.Id, new RunPublishRecovery { Request = new PreparedPublicationRequest { RequestKey = key, Name = "Tower" },
                Payload = new PreparedPublicationPayload { ClashCount = 12 }, BatchId = plan.BatchId, ConfigurationJson = RunPublishRecoveryStore.Configuration(plan, destination) });
            // Loading through a new store instance shows the record was persisted, not only kept
            // in memory.
            var latest = new RunPublishRecoveryStore(dir).Load("scope", destination.Id);
            Assert.Equal((12, "b1", key), (latest.Payload.ClashCount, latest.BatchId, latest.Request.RequestKey));
            latest.Submission = new PreparedPublicationSubmission { Accepted = true, JobId = "j1" };
            // Saving again for the same scope and destination replaces the record, so the new
            // submission's JobId is read back.
            store.Save("scope", destination.Id, latest);
            Assert.Equal("j1", store.Load("scope", destination.Id).Submission.JobId);
            Assert.Null(store.Load("other", destination.Id));
            // MarkResolved with a different request key leaves the record in place; only the
            // request's own key clears it.
            store.MarkResolved("scope", destination.Id, Guid.NewGuid());
            Assert.NotNull(store.Load("scope", destination.Id));
            store.MarkResolved("scope", destination.Id, key);
            Assert.Null(store.Load("scope", destination.Id));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void PreparedContextSelectionRefusesModelsTheDocumentNoLongerHas()
        {
            var selection = new PreparedContextSelection { Mode = PreparedContextMode.Selected, SelectedNames = new List<string> { "arch.nwc", "mep.nwc" } };
            // Validation ignores case, so "arch.nwc" matches "ARCH.nwc" and "mep.nwc" matches
            // "MEP.NWC".
            selection.Validate(new[] { "ARCH.nwc", "MEP.NWC" });
            // Once mep.nwc is no longer in the document, Validate throws and the message names the
            // missing model.
            Assert.Contains("mep.nwc", Assert.Throws<InvalidOperationException>(() => selection.Validate(new[] { "arch.nwc" })).Message);
            // RemoveAll selects no model names, so an empty model list passes validation.
            new PreparedContextSelection { Mode = PreparedContextMode.RemoveAll }.Validate(new string[0]);
        }

        [Fact]
        public void DestinationRefusesToLeaveOutRequiredOrVanishedTests()
        {
            Guid a = Guid.NewGuid(), b = Guid.NewGuid();
            var destination = new RunPublishDestination { TestIds = { a }, RequiredTestIds = new List<Guid> { b } };
            // ValidateExclusions returns null when the tests are acceptable and non-null when they
            // are refused.
            Assert.Null(destination.ValidateExclusions(new[] { a, b }));
            // Required test b is missing from the tests offered, so the destination is refused.
            Assert.NotNull(destination.ValidateExclusions(new[] { a }));
            destination.ExcludedTestIds.Add(b);
            // Excluding required test b is refused even when it is present.
            Assert.NotNull(destination.ValidateExclusions(new[] { a, b }));
        }
    }
}
