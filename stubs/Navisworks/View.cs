// Stand-in for the Navisworks host API's view and viewpoints (Autodesk.Navisworks.Api): there is no renderer here,
// so the camera is plain numbers that the view commands move, and a generated image is blank at the asked size.
using System;
using System.Drawing;
using System.Linq;
using Autodesk.Navisworks.Api.DocumentParts;

namespace Autodesk.Navisworks.Api
{
    public enum ImageGenerationStyle { SolidWireframe, ScenePlusOverlay }
    public enum ViewRedrawRequests { Default }
    public enum ViewpointLighting { None, FullBright }
    public enum ViewpointProjection { Perspective, Orthographic }
    public enum ViewpointRenderStyle { Shaded, SolidWireframe }

    /// <summary>Camera orientation as a quaternion (A, B, C, D) = (x, y, z, w) turning the camera's -Z view direction.</summary>
    public class Rotation3D
    {
        public Rotation3D(double a, double b, double c, double d) { A = a; B = b; C = c; D = d; }
        public double A { get; }
        public double B { get; }
        public double C { get; }
        public double D { get; }

        /// <summary>The rotation that looks along <paramref name="dir"/> with world +Z up.</summary>
        internal static Rotation3D LookAlong(double dx, double dy, double dz)
        {
            double n = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            double fx = dx / n, fy = dy / n, fz = dz / n;
            // right = forward x worldUp, up = right x forward; straight up or down picks +X as right.
            double rx = fy, ry = -fx, rn = Math.Sqrt(rx * rx + ry * ry);
            if (rn < 1e-9) { rx = 1; ry = 0; rn = 1; }
            rx /= rn; ry /= rn;
            double ux = ry * fz, uy = -rx * fz, uz = rx * fy - ry * fx;
            // Rotation matrix columns: camera X = right, Y = up, Z = -forward.
            double m00 = rx, m01 = ux, m02 = -fx, m10 = ry, m11 = uy, m12 = -fy, m20 = 0, m21 = uz, m22 = -fz;
            double w = Math.Sqrt(Math.Max(0, 1 + m00 + m11 + m22)) / 2;
            double x = Math.Sqrt(Math.Max(0, 1 + m00 - m11 - m22)) / 2 * (m21 - m12 < 0 ? -1 : 1);
            double y = Math.Sqrt(Math.Max(0, 1 - m00 + m11 - m22)) / 2 * (m02 - m20 < 0 ? -1 : 1);
            double z = Math.Sqrt(Math.Max(0, 1 - m00 - m11 + m22)) / 2 * (m10 - m01 < 0 ? -1 : 1);
            return new Rotation3D(x, y, z, w);
        }
    }

    public class Viewpoint
    {
        public Point3D Position { get; set; } = new Point3D(0, 0, 0);
        public Rotation3D Rotation { get; set; } = new Rotation3D(0, 0, 0, 1);
        public double FocalDistance { get; set; }
        public bool HasFocalDistance => FocalDistance > 0;
        public double HeightField { get; set; } = Math.PI / 4;
        public ViewpointLighting Lighting { get; set; }
        public ViewpointProjection Projection { get; set; }
        public ViewpointRenderStyle RenderStyle { get; set; }
        public Viewpoint CreateCopy() => (Viewpoint)MemberwiseClone();

        /// <summary>Puts the camera on the given side of the box, far enough off to see all of it.</summary>
        internal void LookAt(BoundingBox3D box, double sx, double sy, double sz)
        {
            if (box == null) return;
            Point3D c = box.Center;
            double size = Math.Max(1e-6, Math.Sqrt(Math.Pow(box.Max.X - box.Min.X, 2) + Math.Pow(box.Max.Y - box.Min.Y, 2) + Math.Pow(box.Max.Z - box.Min.Z, 2)));
            double len = Math.Sqrt(sx * sx + sy * sy + sz * sz), d = size / (2 * Math.Tan(HeightField / 2)) + size / 2;
            Position = new Point3D(c.X + sx / len * d, c.Y + sy / len * d, c.Z + sz / len * d);
            Rotation = Rotation3D.LookAlong(-sx, -sy, -sz);
            FocalDistance = d;
        }
    }

    public class View
    {
        private readonly Document _doc;
        internal View(Document doc) { _doc = doc; }
        public int RedrawRequests { get; private set; }

        public void FocusOnCurrentSelection()
        {
            BoundingBox3D box = null;
            foreach (var i in _doc.CurrentSelection.SelectedItems)
                foreach (var c in i.BoundingBox()?.Corners() ?? Enumerable.Empty<Point3D>()) box = BoundingBox3D.Extend(box, c);
            var vp = _doc.CurrentViewpoint.Value;
            var from = vp.Rotation;
            // Keeps the current view direction, moving the camera to frame the selection.
            double x = from.A, y = from.B, z = from.C, w = from.D;
            double fx = -2 * (x * z + w * y), fy = -2 * (y * z - w * x), fz = -(1 - 2 * (x * x + y * y));
            vp.LookAt(box, -fx, -fy, -fz);
        }

        public void LookFromFrontRightTop() => _doc.CurrentViewpoint.Value.LookAt(_doc.GetBoundingBox(false), 1, -1, 1);
        public void RequestDelayedRedraw(ViewRedrawRequests request) => RedrawRequests++;
        public Bitmap GenerateImage(ImageGenerationStyle style, int width, int height, bool forceRender) => new Bitmap(width, height);
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public class DocumentCurrentViewpoint
    {
        public Viewpoint Value { get; private set; } = new Viewpoint();
        public void CopyFrom(Viewpoint vp) => Value = vp.CreateCopy();
        public Viewpoint CreateCopy() => Value.CreateCopy();
    }
}
