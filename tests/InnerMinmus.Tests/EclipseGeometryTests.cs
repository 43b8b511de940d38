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

        [Fact]
        public void ClassifyTellsTotalAnnularPartialAndNone()
        {
            Assert.Equal(EclipseKind.Total, EclipseGeometry.Classify(0.01, 0.02, 0.003, 1));
            Assert.Equal(EclipseKind.Annular, EclipseGeometry.Classify(0.01, 0.005, 0.002, 0.25));
            Assert.Equal(EclipseKind.Partial, EclipseGeometry.Classify(0.01, 0.005, 0.012, 0.1));
            Assert.Equal(EclipseKind.None, EclipseGeometry.Classify(0.01, 0.005, 0.02, 0));
        }

        [Fact]
        public void EvaluateChecksTheHorizonAndIgnoresAnOccluderBehind()
        {
            D3 eye = new D3(), sun = new D3(1e9, 0, 0), before = new D3(1e6, 0, 0), up = new D3(1, 0, 0);
            var total = EclipseGeometry.Evaluate(eye, sun, 1e7, before, 2e4, up, true);
            Assert.Equal(EclipseKind.Total, total.Kind);
            Assert.Equal(1, total.Obscuration, 9);
            Assert.True(total.HorizonOk);
            Assert.False(EclipseGeometry.Evaluate(eye, sun, 1e7, before, 2e4, up * -1, true).HorizonOk);
            var behind = EclipseGeometry.Evaluate(eye, sun, 1e7, before * -1, 2e4, up, true);
            Assert.Equal(EclipseKind.None, behind.Kind);
            Assert.Equal(0, behind.Obscuration);
        }
    }
}
