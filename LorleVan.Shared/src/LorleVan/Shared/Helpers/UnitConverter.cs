using Autodesk.Navisworks.Api;
using NLog;

namespace LorleVan.Shared.Helpers
{
    /// <summary>
    /// Converts values expressed in the source document's Navisworks units into metres.
    ///
    /// Why this exists: <see cref="Point3D"/>, <see cref="BoundingBox3D.Min"/>/<c>Max</c>, and
    /// <c>ClashResult.Distance</c> are expressed in the document's active units (millimetres
    /// for typical architectural coordination models, though files can ship in feet / inches / metres).
    /// Spatial filtering, viewpoint pinning, and Navisworks click-through camera framing
    /// all assume metres, so we convert at the extraction boundary in
    /// <see cref="ClashConversionHelper"/>.
    ///
    /// <para>
    /// Unknown enum values default to 1.0 (metres) with a warning.
    /// </para>
    /// </summary>
    public sealed class UnitConverter
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly double _metersPerUnit;
        private readonly Units _sourceUnits;

        public UnitConverter(Units sourceUnits)
        {
            _sourceUnits = sourceUnits;
            // The factor is fixed once per converter, so a change of document units needs a new
            // instance.
            _metersPerUnit = ResolveMetersPerUnit(sourceUnits);
        }

        public Units SourceUnits => _sourceUnits;
        public double MetersPerUnit => _metersPerUnit;

        /// <summary>Convert a scalar distance / length from source units to metres.</summary>
        public double ToMeters(double value) => value * _metersPerUnit;

        /// <summary>Convert a metre-based distance back to source units (inverse of <see cref="ToMeters"/>).</summary>
        public double FromMeters(double meters) => _metersPerUnit > 0 ? meters / _metersPerUnit : meters;

        /// <summary>Convert a Navisworks <see cref="Point3D"/> from source units to a metres-based double[3]. Returns null on null input.</summary>
        public double[] ToMetersPoint(Point3D p)
        {
            if (p == null) return null;
            // Each axis is scaled by the same factor, e.g. millimetres (5000, 2500, 0) become (5,
            // 2.5, 0).
            return new[] { p.X * _metersPerUnit, p.Y * _metersPerUnit, p.Z * _metersPerUnit };
        }

        private static double ResolveMetersPerUnit(Units units)
        {
            switch (units)
            {
                case Units.Meters:      return 1.0;
                case Units.Centimeters: return 0.01;
                case Units.Millimeters: return 0.001;
                case Units.Kilometers:  return 1000.0;
                // These are the exact international definitions of each unit in metres.
                case Units.Feet:        return 0.3048;
                case Units.Inches:      return 0.0254;
                case Units.Yards:       return 0.9144;
                case Units.Miles:       return 1609.344;
                default:
                    // Future-proofing: the SDK occasionally adds new Units values. Fall back to
                    // metres and surface the discrepancy in logs.
                    Logger.Warn("Unknown Navisworks Units value '{Units}' — defaulting conversion factor to 1.0 (assume meters). Phase 2 spatial filters may be off for this document until a converter case is added.", units);
                    // Unknown units are treated as metres and logged on each construction, so such
                    // values pass through unscaled.
                    return 1.0;
            }
        }
    }
}
