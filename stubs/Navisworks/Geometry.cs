// Stand-in for the Navisworks host API's geometry, units, colours and grids (Autodesk.Navisworks.Api): the host
// is not available here, so these are plain values; grid systems are built by the caller (the host's part).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public class Point3D
    {
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class Point2D
    {
        public Point2D(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public class Vector3D : Point3D { public Vector3D(double x, double y, double z) : base(x, y, z) { } }

    public class UnitVector3D : Vector3D
    {
        public UnitVector3D(double x, double y, double z) : base(x / Len(x, y, z), y / Len(x, y, z), z / Len(x, y, z)) { }
        private static double Len(double x, double y, double z) => Math.Sqrt(x * x + y * y + z * z);
    }

    public class BoundingBox3D
    {
        public BoundingBox3D(Point3D min, Point3D max) { Min = min; Max = max; }
        public Point3D Min { get; }
        public Point3D Max { get; }
        public Point3D Center => new Point3D((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);

        internal IEnumerable<Point3D> Corners() =>
            from x in new[] { Min.X, Max.X } from y in new[] { Min.Y, Max.Y } from z in new[] { Min.Z, Max.Z } select new Point3D(x, y, z);

        internal static BoundingBox3D Extend(BoundingBox3D box, Point3D p) => box == null
            ? new BoundingBox3D(p, p)
            : new BoundingBox3D(new Point3D(Math.Min(box.Min.X, p.X), Math.Min(box.Min.Y, p.Y), Math.Min(box.Min.Z, p.Z)),
                                new Point3D(Math.Max(box.Max.X, p.X), Math.Max(box.Max.Y, p.Y), Math.Max(box.Max.Z, p.Z)));
    }

    /// <summary>A 3x3 linear part plus a translation: world = Linear * local + Translation.</summary>
    public class Transform3D
    {
        public Transform3D(Matrix3 linear, Vector3D translation) { Linear = linear; Translation = translation; }
        public Matrix3 Linear { get; }
        public Vector3D Translation { get; }
        internal Point3D Apply(Point3D p) => new Point3D(
            Linear.Get(0, 0) * p.X + Linear.Get(0, 1) * p.Y + Linear.Get(0, 2) * p.Z + Translation.X,
            Linear.Get(1, 0) * p.X + Linear.Get(1, 1) * p.Y + Linear.Get(1, 2) * p.Z + Translation.Y,
            Linear.Get(2, 0) * p.X + Linear.Get(2, 1) * p.Y + Linear.Get(2, 2) * p.Z + Translation.Z);
    }

    public class Matrix3
    {
        private readonly double[,] _m;
        /// <summary>Row-major values.</summary>
        public Matrix3(double[,] values) { _m = (double[,])values.Clone(); }
        public static Matrix3 Identity => new Matrix3(new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } });
        public double Get(int row, int col) => _m[row, col];
    }

    public enum Units { Meters, Centimeters, Millimeters, Kilometers, Feet, Inches, Yards, Miles }

    public class Color
    {
        public Color(double r, double g, double b) { R = r; G = g; B = b; }
        public double R { get; }
        public double G { get; }
        public double B { get; }
        /// <summary>
        /// The arguments are ints here with no range check, so 510 gives a component of 2.0,
        /// whereas the host's method takes bytes.
        /// </summary>
        public static Color FromByteRGB(int r, int g, int b) => new Color(r / 255.0, g / 255.0, b / 255.0);
        public static Color Red => new Color(1, 0, 0);
        public static Color Green => new Color(0, 1, 0);
    }

    public enum GridSegmentCurveType { Line, Arc }

    public class GridLevel
    {
        public GridLevel(string displayName, double elevation) { DisplayName = displayName; Elevation = elevation; }
        public string DisplayName { get; }
        public double Elevation { get; }
    }

    public class GridSegment
    {
        /// <summary>A straight segment, or an arc through <paramref name="mid"/>.</summary>
        public GridSegment(Point3D start, Point3D end, Point3D mid = null)
        {
            StartPoint = start; EndPoint = end;
            CurveType = mid == null ? GridSegmentCurveType.Line : GridSegmentCurveType.Arc;
            MidPoint = mid ?? new Point3D((start.X + end.X) / 2, (start.Y + end.Y) / 2, (start.Z + end.Z) / 2);
        }
        public Point3D StartPoint { get; }
        public Point3D EndPoint { get; }
        public Point3D MidPoint { get; }
        public GridSegmentCurveType CurveType { get; }
    }

    public class GridLine
    {
        public GridLine(string displayName, params GridSegment[] segments) { DisplayName = displayName; Segments = segments; }
        public string DisplayName { get; }
        public IEnumerable<GridSegment> Segments { get; }
    }

    public class GridIntersection
    {
        internal GridIntersection(GridLine line1, GridLine line2, GridLevel level, Point3D position, UnitVector3D d1, UnitVector3D d2)
        {
            Line1 = line1; Line2 = line2; Level = level; Position = position; Line1Direction = d1; Line2Direction = d2;
        }
        public string DisplayName => Line1.DisplayName + "-" + Line2.DisplayName;
        public GridLine Line1 { get; }
        public GridLine Line2 { get; }
        public GridLevel Level { get; }
        public Point3D Position { get; }
        public UnitVector3D Line1Direction { get; }
        public UnitVector3D Line2Direction { get; }
    }

    public class GridSystem
    {
        public GridSystem(string displayName, IEnumerable<GridLevel> levels, IEnumerable<GridLine> lines)
        {
            DisplayName = displayName; Levels = levels.ToList(); Lines = lines.ToList();
        }
        public string DisplayName { get; }
        public IEnumerable<GridLevel> Levels { get; }
        public IEnumerable<GridLine> Lines { get; }
        public UnitVector3D UpDirection { get; } = new UnitVector3D(0, 0, 1);

        /// <summary>The crossing of two straight grid lines nearest the point in plan, on the level at or below it.</summary>
        public GridIntersection ClosestIntersection(Point3D p)
        {
            GridIntersection best = null;
            double bestDist = double.MaxValue;
            var lines = Lines.Where(l => l.Segments.Any()).ToList();
            var level = Levels.Where(l => l.Elevation <= p.Z).OrderByDescending(l => l.Elevation).FirstOrDefault()
                        ?? Levels.OrderBy(l => l.Elevation).FirstOrDefault();
            for (int i = 0; i < lines.Count; i++)
                for (int j = i + 1; j < lines.Count; j++)
                {
                    GridSegment a = lines[i].Segments.First(), b = lines[j].Segments.First();
                    double ax = a.EndPoint.X - a.StartPoint.X, ay = a.EndPoint.Y - a.StartPoint.Y;
                    double bx = b.EndPoint.X - b.StartPoint.X, by = b.EndPoint.Y - b.StartPoint.Y;
                    double den = ax * by - ay * bx;
                    if (Math.Abs(den) < 1e-12) continue;
                    double t = ((b.StartPoint.X - a.StartPoint.X) * by - (b.StartPoint.Y - a.StartPoint.Y) * bx) / den;
                    double x = a.StartPoint.X + t * ax, y = a.StartPoint.Y + t * ay;
                    double d = (x - p.X) * (x - p.X) + (y - p.Y) * (y - p.Y);
                    if (d >= bestDist) continue;
                    bestDist = d;
                    best = new GridIntersection(lines[i], lines[j], level, new Point3D(x, y, level?.Elevation ?? p.Z),
                        new UnitVector3D(ax, ay, 0), new UnitVector3D(bx, by, 0));
                }
            return best;
        }
    }
}
