using Pelrovia.InnerMinmus.EclipseScience;
using Xunit;

namespace InnerMinmus.Tests
{
    /// <summary>The branches of the eclipse geometry that the host scenes do not reach; total, annular,
    /// partial and an occluder behind the observer are seen through the host in EclipseScienceTests.</summary>
    public class EclipseGeometryTests
    {
        [Fact]
        public void DiscCoveredGivesAreaRatioOrNothing()
        {
            Assert.Equal(0.25, EclipseGeometry.DiscCovered(0.01, 0.005, 0.002), 9);
            Assert.Equal(0, EclipseGeometry.DiscCovered(0.01, 0.005, 0.02));
        }

        [Fact]
        public void NothingCoveredIsNoEclipseAndASunBelowTheHorizonIsFlagged()
        {
            Assert.Equal(EclipseKind.None, EclipseGeometry.Classify(0.01, 0.005, 0.02, 0));
            D3 eye = new D3(), sun = new D3(1e9, 0, 0), before = new D3(1e6, 0, 0), down = new D3(-1, 0, 0);
            Assert.False(EclipseGeometry.Evaluate(eye, sun, 1e7, before, 2e4, down, true).HorizonOk);
        }
    }
}
