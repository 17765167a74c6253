using System;

namespace LorleVan.Shared.Helpers
{
    /// <summary>
    /// Quaternion/vector math for reconstructing a viewpoint from a stored
    /// camera quaternion.
    ///
    /// All quaternions are XYZW-ordered with W last (the Three.js
    /// convention).
    /// </summary>
    public static class ClashCameraMath
    {
        /// <summary>
        /// Rotate vector <paramref name="v"/> by quaternion
        /// (qx, qy, qz, qw) via the cross-product expansion:
        ///     t  = 2 * (q.xyz × v)
        ///     v' = v + q.w * t + (q.xyz × t)
        /// Returns the normalised (x, y, z) triple of v'.
        /// </summary>
        public static double[] RotateVector(
            double vx, double vy, double vz,
            double qx, double qy, double qz, double qw)
        {
            // t = 2 * (q.xyz × v)
            double tx = 2.0 * (qy * vz - qz * vy);
            double ty = 2.0 * (qz * vx - qx * vz);
            double tz = 2.0 * (qx * vy - qy * vx);

            // result = v + q.w * t + (q.xyz × t)
            double rx = vx + qw * tx + (qy * tz - qz * ty);
            double ry = vy + qw * ty + (qz * tx - qx * tz);
            double rz = vz + qw * tz + (qx * ty - qy * tx);

            return Normalize(rx, ry, rz);
        }

        /// <summary>Forward vector = q rotating -Z (Three.js convention).</summary>
        public static double[] ForwardFromQuaternion(double qx, double qy, double qz, double qw)
        {
            // Rotating the default forward -Z by the identity quaternion (0,0,0,1) returns
            // (0,0,-1).
            return RotateVector(0.0, 0.0, -1.0, qx, qy, qz, qw);
        }

        /// <summary>Up vector = q rotating +Y.</summary>
        public static double[] UpFromQuaternion(double qx, double qy, double qz, double qw)
        {
            return RotateVector(0.0, 1.0, 0.0, qx, qy, qz, qw);
        }

        /// <summary>
        /// Compute the vertical FOV (degrees) of a view of height
        /// heightField at focal distance focalDistance.
        /// fov = 2 * atan(height / 2 / focalDistance).
        /// </summary>
        public static double VerticalFovDegrees(double heightField, double focalDistance)
        {
            // A zero or negative height or distance cannot give a valid angle, so 60 degrees is
            // returned instead.
            if (focalDistance <= 0.0 || heightField <= 0.0)
            {
                return 60.0; // sane default
            }
            // A height of 2 at focal distance 1 gives 2·atan(1), 90 degrees.
            double radians = 2.0 * System.Math.Atan(heightField / 2.0 / focalDistance);
            return radians * 180.0 / System.Math.PI;
        }

        /// <summary>Normalise (x, y, z) to unit length. Zero-vector safe.</summary>
        public static double[] Normalize(double x, double y, double z)
        {
            double n = System.Math.Sqrt(x * x + y * y + z * z);
            // Vectors shorter than 1e-12 are returned unchanged rather than divided, so a zero
            // vector stays zero.
            if (n < 1e-12) return new double[] { x, y, z };
            return new double[] { x / n, y / n, z / n };
        }
    }
}
