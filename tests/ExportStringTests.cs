/*
 * Round-trips ProcessScanData through toString and fromString. The first test covers the flags and
 * the cloud percentage. The second covers marker search qualities under a culture that writes
 * decimals with a comma.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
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
            // fromString puts fields it does not recognise into extra, so an empty list means
            // every field written was read back.
            Assert.Empty(extra);
            Assert.True(q.WaitFlag && q.DeleteTempFiles);
            Assert.Equal(0.5, q.CloudParams.Percent);
        }

        [Fact]
        public void MarkerSearchQualitiesRoundTripUnderACommaCulture()
        {
            CultureInfo old = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 0.5 as "0,5", so a parse that follows the current culture would not
            // give back the same values.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var p = new ProcessScanData();
                p.ScanName = "scan.c3d";
                p.MrkExportParams.FileName = "scan.mrk";
                p.MrkExportParams.Format = "mrk";
                p.MrkExportParams.Units = "mm";
                p.MrkSearchParams.MaxNMarkers = 5;
                p.MrkSearchParams.FindRect = true;
                p.MrkSearchParams.RectangularQual = 0.5;
                p.MrkSearchParams.SphericalQual = 0.1;
                List<string> extra;
                var q = ProcessScanData.fromString(p.toString(), out extra);
                Assert.Empty(extra);
                // RMin and RMax are never set here, yet they come back as 15 and 250.
                Assert.Equal(new[] { 15, 250, 0.5, 0.1 }, new[] { q.MrkSearchParams.RMin, q.MrkSearchParams.RMax,
                    q.MrkSearchParams.RectangularQual, q.MrkSearchParams.SphericalQual });
            }
            finally
            {
                // The culture is restored even on failure, so later tests on this thread keep
                // their own culture.
                Thread.CurrentThread.CurrentCulture = old;
            }
        }
    }
}
