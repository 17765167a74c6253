using System.Linq;
using System.Security.Cryptography;
using LorleVan.Shared.Helpers;

namespace LorleVan.Shared.Services
{
    public sealed class GlbBuildResult
    {
        public byte[] Bytes { get; set; }
        public int TriangleCount { get; set; }
        /// <summary>World position (metres, Z up) the model's vertices are relative to.</summary>
        public double[] AnchorWorldMeters { get; set; }
        public double[] BoundsMinWorldMeters { get; set; }
        public double[] BoundsMaxWorldMeters { get; set; }
        /// <summary>Lower-case hex SHA-256 of the bytes.</summary>
        public string ContentHash { get; set; }
    }

    /// <summary>Builds a clash's 3D viewpoint as a binary glTF: item 1 red and item 2 green, as the host colours a clash.</summary>
    public static class ClashGlbBuilder
    {
        private static readonly float[] ItemA = { 0.9f, 0.1f, 0.1f, 1f }, ItemB = { 0.1f, 0.75f, 0.2f, 1f };

        /// <summary>Either mesh may be null or empty; null when neither holds a whole triangle.</summary>
        public static GlbBuildResult Build(MeshData a, MeshData b, UnitConverter units)
        {
            var scene = new GlbScene();
            if (a != null) scene.Add(a.Positions, a.Normals, a.Indices, units.MetersPerUnit, ItemA);
            if (b != null) scene.Add(b.Positions, b.Normals, b.Indices, units.MetersPerUnit, ItemB);
            if (scene.Triangles == 0) return null;
            var bytes = scene.ToGlb();
            using (var sha = SHA256.Create())
                return new GlbBuildResult { Bytes = bytes, TriangleCount = (int)scene.Triangles, AnchorWorldMeters = scene.Anchor,
                    BoundsMinWorldMeters = scene.Min, BoundsMaxWorldMeters = scene.Max,
                    ContentHash = string.Concat(sha.ComputeHash(bytes).Select(x => x.ToString("x2"))) };
        }
    }
}
