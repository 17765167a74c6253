/*
 * Finds a camera anchor from one or two flat float buffers of x,y,z triples. Each buffer's centre
 * is the midpoint of its axis-aligned bounding box. The combined result averages the two centres
 * when both buffers are usable, or takes whichever one is. A buffer is unusable when it is null or
 * shorter than three floats.
 */
namespace LorleVan.Shared.Helpers
{
    /// <summary>
    /// Clash camera anchor: midpoint of the bounding-box centres of two
    /// position buffers, or the centre of whichever one is usable.
    /// </summary>
    public static class ClashAnchorMath
    {
        /// <summary>
        /// Returns false with a zero centre only when neither buffer is usable.
        /// </summary>
        public static bool TryComputeCombinedCenterDocUnits(
            float[] positionsA,
            float[] positionsB,
            out float cx,
            out float cy,
            out float cz)
        {
            bool okA = TryComputeCenter(positionsA, out float ax, out float ay, out float az);
            bool okB = TryComputeCenter(positionsB, out float bx, out float by, out float bz);

            // When both are usable this is a plain average, e.g. centres (0,0,0) and (4,2,0) give
            // (2,1,0), however many points each buffer holds.
            if (okA && okB)
            {
                cx = (ax + bx) * 0.5f;
                cy = (ay + by) * 0.5f;
                cz = (az + bz) * 0.5f;
                return true;
            }

            if (okA)
            {
                cx = ax;
                cy = ay;
                cz = az;
                return true;
            }

            if (okB)
            {
                cx = bx;
                cy = by;
                cz = bz;
                return true;
            }

            cx = cy = cz = 0f;
            return false;
        }

        public static bool TryComputeCenter(float[] positions, out float cx, out float cy, out float cz)
        {
            cx = cy = cz = 0f;
            // Fewer than three floats means there is no complete point, so the outputs stay zero
            // and the combined method treats the buffer as absent.
            if (positions == null || positions.Length < 3)
            {
                return false;
            }

            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            // Trailing floats beyond the last full triple are ignored, e.g. a length of 7 reads
            // two points.
            for (int i = 0; i + 2 < positions.Length; i += 3)
            {
                float x = positions[i];
                float y = positions[i + 1];
                float z = positions[i + 2];
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
                if (z < minZ) minZ = z;
                if (z > maxZ) maxZ = z;
            }

            // This is the centre of the box, not the mean of the points: points at x = 0, 0 and 10
            // give 5, not 3.33.
            cx = (minX + maxX) * 0.5f;
            cy = (minY + maxY) * 0.5f;
            cz = (minZ + maxZ) * 0.5f;
            return true;
        }
    }
}
