using System;

namespace LorleVan.Shared.Helpers
{
    /// <summary>An indexed triangle mesh: xyz per vertex, three indices per triangle.</summary>
    public sealed class MeshData
    {
        public float[] Positions { get; set; } = new float[0];
        public float[] Normals { get; set; } = new float[0];
        public uint[] Indices { get; set; } = new uint[0];

        public int TriangleCount => (Indices?.Length ?? 0) / 3;
        public bool IsEmpty => TriangleCount == 0 || (Positions?.Length ?? 0) == 0;
    }

    public static class ClashGlbNormals
    {
        /// <summary>
        /// Transforms a normal by the inverse transpose of the 3x3 part of a column-major 4x4
        /// matrix (the cofactor matrix over the determinant), so normals stay perpendicular under
        /// non-uniform scale and flip with a mirroring transform; the result is unit length. A
        /// degenerate matrix or normal leaves the input normal, normalised.
        /// </summary>
        public static void TransformNormal(double[] m, double nx, double ny, double nz, out double wnx, out double wny, out double wnz)
        {
            double a00 = m[0], a10 = m[1], a20 = m[2], a01 = m[4], a11 = m[5], a21 = m[6], a02 = m[8], a12 = m[9], a22 = m[10];
            double c00 = a11 * a22 - a12 * a21, c01 = a12 * a20 - a10 * a22, c02 = a10 * a21 - a11 * a20;
            double c10 = a02 * a21 - a01 * a22, c11 = a00 * a22 - a02 * a20, c12 = a01 * a20 - a00 * a21;
            double c20 = a01 * a12 - a02 * a11, c21 = a02 * a10 - a00 * a12, c22 = a00 * a11 - a01 * a10;
            double det = a00 * c00 + a01 * c01 + a02 * c02;
            double s = det < 0 ? -1 : 1;
            wnx = s * (c00 * nx + c01 * ny + c02 * nz);
            wny = s * (c10 * nx + c11 * ny + c12 * nz);
            wnz = s * (c20 * nx + c21 * ny + c22 * nz);
            double len = Math.Sqrt(wnx * wnx + wny * wny + wnz * wnz);
            if (det == 0 || len < 1e-12) { wnx = nx; wny = ny; wnz = nz; len = Math.Sqrt(nx * nx + ny * ny + nz * nz); }
            if (len < 1e-12) return;
            wnx /= len; wny /= len; wnz /= len;
        }
    }
}
