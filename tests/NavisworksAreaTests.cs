/*
 * Runs against the Navisworks API: a clash test is added to and removed from a new document's
 * clash data, and UnitConverter converts lengths between document units and metres.
 */
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using LorleVan.Shared.Helpers;
using Xunit;

namespace LorleVan.Tests
{
    public class NavisworksAreaTests
    {
        [Fact]
        public void ClashTestIsAddedUnderAndRemovedFromTheTestsRoot()
        {
            var tests = new Document().GetClash().TestsData;
            var test = new ClashTest { DisplayName = "Walls vs ducts", Tolerance = 0.01 };
            tests.AddClashTest(test);

            // Removal uses the instance read back from the tests root.
            var live = (ClashTest)tests.GetTests().Single();
            Assert.Equal("Walls vs ducts", live.DisplayName);
            tests.RemoveClashTest(live);
            Assert.Empty(tests.GetTests());
        }

        [Fact]
        public void DocumentUnitsConvertToMetres()
        {
            // 5000 mm gives 5 m, and 10 ft times 0.3048 gives 3.048 m, which converts back to 10.
            Assert.Equal(new[] { 5.0, 2.5, 0.0 }, new UnitConverter(Units.Millimeters).ToMetersPoint(new Point3D(5000, 2500, 0)));
            Assert.Equal(3.048, new UnitConverter(Units.Feet).ToMeters(10), 9);
            Assert.Equal(10, new UnitConverter(Units.Feet).FromMeters(3.048), 9);
        }
    }
}
