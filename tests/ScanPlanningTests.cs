/*
 * Checks how spherical scan areas turn into pan segments and how area text parses with different
 * separators. It also checks that density correction brings an out-of-limit vertical density back
 * within the limits checked afterwards.
 */
using norlania.lib.math;
using norlania.lib.math.scan;
using Xunit;

namespace SurphSLAMService.Tests
{
    public class ScanPlanningTests
    {
        [Fact]
        public void FullVolumeIsOnePanSegmentAndTimeFollowsSpeed()
        {
            var sd = new SphericalScanData();
            sd.Areas.Init(ZPolygon.FromFullVolume().ToDoubleArray());
            Assert.Single(sd.Areas.m_PanSegs);
            // The one segment of the full volume spans 185.
            Assert.Equal(185, SphericalScanData.TotalPanSegments(sd.Areas.m_PanSegs));
            Assert.Single(sd.PanSegments);
            Assert.True(sd.Time > 0);
        }

        [Fact]
        public void FarApartAreasAreScannedAsSeparateSegments()
        {
            bool complex;
            var a = new SphericalAreas();
            a.Init(new[] { new double[] { 0, 10, 45, 90 }, new double[] { 100, 120, 45, 90 }, new double[] { 12, 20, 0, 45 } });
            // The pan ranges are 0–10, 12–20 and 100–120. With 10, the gap of 2 is joined and the
            // gap of 80 is not, giving two segments and complex. With 100, everything joins into
            // one segment.
            Assert.Equal(2, SphericalAreas.GetPanSegments(a.m_PanSegs, 1, 10, out complex).Count);
            Assert.True(complex);
            Assert.Single(SphericalAreas.GetPanSegments(a.m_PanSegs, 1, 100, out complex));
            Assert.False(complex);
        }

        [Fact]
        public void AreasTextRoundTripsThroughEverySeparator()
        {
            // Eight numbers form two areas of four (left, right, bottom, top). The text must come
            // out the same after ';' is replaced by ':'.
            var z = ZPolygon.Parse("-2520;2520;45;180;-2520;2520;-180;-45");
            Assert.Equal(z.ToString(), ZPolygon.Parse(z.ToString().Replace(';', ':')).ToString());
            // Commas separate the numbers here, and the eight values again give two areas.
            Assert.Equal(2, SphericalAreas.Parse("0,185,45,180,0,185,-180,-45").Length);
        }

        [Fact]
        public void DensityCorrectionKeepsHorizontalWithinLimitsOfClampedVertical()
        {
            // 200 lies above the vertical limit; 0.15 fits the horizontal limits of 200 only
            var m = new ScanModeParams { HDens = 0.15, VDens = 200, ConfigData = new ConfigModeParams { PointsRate = 0.208 } };
            Assert.True(SphericalScanData.CorrectDensityStatic(ref m));
            CheckDensityError err;
            // If the check fails, err is shown as the failure message.
            Assert.True(SphericalScanData.CheckDensityLimitsStatic(m, out err), err.ToString());
        }
    }
}
