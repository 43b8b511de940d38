using Pelrovia.InnerMinmus.EclipseScience;
using Xunit;

namespace InnerMinmus.Tests
{
    public class EclipseGeometryTests
    {
        [Fact]
        public void DiscCoveredGivesAreaRatioNothingOrAll()
        {
            Assert.Equal(0.25, EclipseGeometry.DiscCovered(0.01, 0.005, 0.002), 9);
            Assert.Equal(0, EclipseGeometry.DiscCovered(0.01, 0.005, 0.02));
            Assert.Equal(1, EclipseGeometry.DiscCovered(0.01, 0.02, 0.003));
        }
    }
}
