using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LorleVan.Shared.Helpers;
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
            var first = RunPublishOperationGate.TryEnter();
            Assert.NotNull(first);
            Assert.True(RunPublishOperationGate.IsHeld);
            Assert.Null(RunPublishOperationGate.TryEnter());
            first.Dispose();
            Assert.False(RunPublishOperationGate.IsHeld);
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
            var built = ContextGlbBuilder.Build(new[] { mesh }, 0.001);
            var b = built.Bytes;
            Assert.Equal(2, built.TriangleCount);
            Assert.Equal(new[] { 0.0, 0, 0 }, built.BoundsMinWorldMeters);
            Assert.Equal(new[] { 1.0, 2, 3 }, built.BoundsMaxWorldMeters);
            Assert.Equal(new[] { 0.5, 1, 1.5 }, built.AnchorWorldMeters);
            Assert.Equal("glTF", Encoding.ASCII.GetString(b, 0, 4));
            Assert.Equal(2u, BitConverter.ToUInt32(b, 4));
            Assert.Equal((uint)b.Length, BitConverter.ToUInt32(b, 8));
            int jsonLength = (int)BitConverter.ToUInt32(b, 12);
            Assert.Equal("JSON", Encoding.ASCII.GetString(b, 16, 4));
            int binAt = 20 + jsonLength;
            Assert.Equal(0, jsonLength % 4);
            Assert.Equal("BIN\0", Encoding.ASCII.GetString(b, binAt + 4, 4));
            Assert.Equal(b.Length, binAt + 8 + (int)BitConverter.ToUInt32(b, binAt));
            var json = JObject.Parse(Encoding.UTF8.GetString(b, 20, jsonLength));
            var primitive = json["meshes"][0]["primitives"][0];
            Assert.Equal(4, (int)json["accessors"][(int)primitive["attributes"]["POSITION"]]["count"]);
            Assert.Equal(6, (int)json["accessors"][(int)primitive["indices"]]["count"]);
            Assert.Equal(4 * 12 + 6 * 4, (int)json["buffers"][0]["byteLength"]);
            Assert.Null(ContextGlbBuilder.Build(new[] { new ContextMesh { Positions = new float[9], Indices = new uint[] { 0, 1 } } }, 1));
        }

        [Fact]
        public void ClashGlbKeepsBothItemsWithTheirNormalsAndHash()
        {
            var a = new MeshData { Positions = new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, Normals = new float[] { 0, 0, 2, 0, 0, 2, 0, 0, 2 }, Indices = new uint[] { 0, 1, 2 } };
            var b = new MeshData { Positions = new float[] { 0, 0, 5, 1, 0, 5, 0, 1, 5 }, Indices = new uint[] { 0, 1, 2 } };
            var built = ClashGlbBuilder.Build(a, b, new UnitConverter(Autodesk.Navisworks.Api.Units.Meters));
            var json = JObject.Parse(Encoding.UTF8.GetString(built.Bytes, 20, (int)BitConverter.ToUInt32(built.Bytes, 12)));
            Assert.Equal(2, json["meshes"].Count());
            Assert.NotNull(json["meshes"][0]["primitives"][0]["attributes"]["NORMAL"]);
            Assert.Null(json["meshes"][1]["primitives"][0]["attributes"]["NORMAL"]);
            Assert.Equal(2, built.TriangleCount);
            Assert.Equal(64, built.ContentHash.Length);
            Assert.Null(ClashGlbBuilder.Build(null, new MeshData(), new UnitConverter(Autodesk.Navisworks.Api.Units.Meters)));
        }

        [Fact]
        public void SpatialPartitionSplitsLargeBandsIntoStableCellsThatCoverEveryTriangle()
        {
            var triangles = Enumerable.Range(0, 1000).Select(i => new SpatialTriangle { Index = i, CentroidXMetres = i % 100, CentroidYMetres = i / 100 }).ToList();
            var cells = ContextSpatialPartitioner.Partition(triangles, 300 * ContextGlbBuilder.BytesPerTriangle, 100, 16);
            Assert.All(cells, c => Assert.True(c.TriangleIndices.Count <= 300));
            Assert.Equal(Enumerable.Range(0, 1000), cells.SelectMany(c => c.TriangleIndices).OrderBy(i => i));
            Assert.Equal(cells.Select(c => c.SpatialKey), ContextSpatialPartitioner.Partition(triangles.AsEnumerable().Reverse().ToList(), 300 * 48, 100, 16).Select(c => c.SpatialKey));
            // Capped by the cell count, and the current band leaves one cell to each band after it.
            Assert.Equal(2, ContextSpatialPartitioner.Partition(triangles, 48, 100, 2).Count);
            Assert.Equal(3, ContextSpatialPartitioner.CellsAvailableToCurrentBand(5, 2));
            Assert.Equal(1, ContextSpatialPartitioner.CellsAvailableToCurrentBand(2, 4));
        }

        [Fact]
        public void PreparedContextSelectionRefusesModelsTheDocumentNoLongerHas()
        {
            var selection = new PreparedContextSelection { Mode = PreparedContextMode.Selected, SelectedNames = new List<string> { "arch.nwc", "mep.nwc" } };
            selection.Validate(new[] { "ARCH.nwc", "MEP.NWC" });
            Assert.Contains("mep.nwc", Assert.Throws<InvalidOperationException>(() => selection.Validate(new[] { "arch.nwc" })).Message);
            new PreparedContextSelection { Mode = PreparedContextMode.RemoveAll }.Validate(new string[0]);
        }

        [Fact]
        public void DestinationRefusesToLeaveOutRequiredOrVanishedTests()
        {
            Guid a = Guid.NewGuid(), b = Guid.NewGuid();
            var destination = new RunPublishDestination { TestIds = { a }, RequiredTestIds = new List<Guid> { b } };
            Assert.Null(destination.ValidateExclusions(new[] { a, b }));
            Assert.NotNull(destination.ValidateExclusions(new[] { a }));
            destination.ExcludedTestIds.Add(b);
            Assert.NotNull(destination.ValidateExclusions(new[] { a, b }));
        }
    }
}
