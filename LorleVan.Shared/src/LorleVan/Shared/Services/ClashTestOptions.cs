/*
 * Settings for one clash test: its name, test type and a tolerance defaulting to 0.001.
 */
using Autodesk.Navisworks.Api.Clash;

namespace LorleVan.Shared.Services
{
    public sealed class ClashTestOptions
    {
        public string Name { get; set; }
        public ClashTestType TestType { get; set; }
        public double Tolerance { get; set; } = 0.001;
    }
}
