/*
 * Settings for building a set of clash tests: test type, a tolerance defaulting to 0.001, conflict
 * handling defaulting to Skip, and whether self-intersection is included.
 */
using Autodesk.Navisworks.Api.Clash;
using LorleVan.Shared.SearchSets;

namespace LorleVan.Shared.Services
{
    public sealed class ClashMatrixOptions
    {
        public ClashTestType TestType { get; set; }
        public double Tolerance { get; set; } = 0.001;
        public MatrixConflictMode Conflict { get; set; } = MatrixConflictMode.Skip;
        public bool IncludeSelfIntersection { get; set; }
    }
}
