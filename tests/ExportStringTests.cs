using System.Collections.Generic;
using norlania.lib.math.scan;
using Xunit;

namespace SurphSLAMService.Tests
{
    public class ExportStringTests
    {
        [Fact]
        public void ProcessScanDataRoundTripsFlagsAndCloudPercent()
        {
            var p = new ProcessScanData();
            p.ScanName = "scan.c3d";
            p.WaitFlag = true;
            p.DeleteTempFiles = true;
            p.CloudParams.FileName = "cloud.ply";
            p.CloudParams.Format = "xyz";
            p.CloudParams.Units = "mm";
            p.CloudParams.Percent = 0.5;
            List<string> extra;
            var q = ProcessScanData.fromString(p.toString(), out extra);
            Assert.Empty(extra);
            Assert.True(q.WaitFlag && q.DeleteTempFiles);
            Assert.Equal(0.5, q.CloudParams.Percent);
        }
    }
}
