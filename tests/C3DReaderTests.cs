/*
 * Writes a small C3D file by hand and reads it back with C3DScanReader. Text records of type 0
 * carry density, angle and area settings, and one record of type 500 carries two coils. The test
 * checks the lines and points that come out, the head resolutions, the end pan, and one point
 * placed by the deflector.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using melvania.processing.mflib.common;
using melvania.processing.mflib.readc3d;
using norlania.lib.math;
using norlania.lib.math.geom;
using Xunit;

public class C3DReaderTests
{
    const int Deg = 745654;

    /// <summary>
    /// Each record is type, length and payload, padded with zero bytes up to a multiple of 4. For
    /// example, the 11-byte "HDens=10.00" gets one pad byte.
    /// </summary>
    internal static void Rec(BinaryWriter w, int type, byte[] payload)
    {
        w.Write(type); w.Write(payload.Length); w.Write(payload);
        for (int i = payload.Length; (i & 3) != 0; i++) w.Write((byte)0);
    }

    // One coil record {tag, len, 12-word header, points (azimuth, mirror, intensity, distance)}.
    static void Coil(BinaryWriter w, int pan, int[] dist)
    {
        // The length covers a 12-word (48-byte) header plus four ints (16 bytes) for each point.
        w.Write(4); w.Write(48 + 16 * dist.Length);
        w.Write(0x50525553); w.Write(0x4D454F48); w.Write(0L); w.Write(0L);
        w.Write(90 * Deg); w.Write(90 * Deg + dist.Length - 1); w.Write(Deg); w.Write(0); w.Write(0); w.Write(dist.Length);
        for (int i = 0; i < dist.Length; i++) { w.Write(pan); w.Write(90 * Deg + i * Deg); w.Write(1000 + i); w.Write(dist[i]); }
    }

    [Fact]
    public void StaticScanFileReadsBackIntoLines()
    {
        string fn = Path.GetTempFileName();
        using (BinaryWriter w = new BinaryWriter(File.Create(fn)))
        {
            foreach (string c in new[] { "HDens=10.00", "VDens=20.00", "LeftAngle=0.000", "RightAngle=90.000", "ScanAreas=0.000,90.000,-180.000,-45.000" })
                Rec(w, 0, Encoding.ASCII.GetBytes(c));
            MemoryStream ms = new MemoryStream();
            BinaryWriter sw = new BinaryWriter(ms);
            sw.Write(4); sw.Write(1000); sw.Write(1000); sw.Write(392);
            Coil(sw, 0, new[] { 5000000, 0, 7000000 });
            Coil(sw, 90 * Deg, new[] { 6000000, 6000000 });
            // The four leading ints and both coils go into one type-500 payload, so Rec pads the
            // stream as a whole.
            Rec(w, 500, ms.ToArray());
        }
        MFScan scan = C3DScanReader.Read(fn);
        Assert.Equal(2, scan.Lines.Count);
        MFPtsLine l = scan.Lines[0];
        Assert.Equal(3, l.NPts);
        // Each point reads back as five ints, listed here for the first two points. The
        // zero-distance point stays in the line (NPts is 3), but its leading value is 0 where the
        // others have 2.
        Assert.Equal(new[] { 2, 90 * Deg, 0, 1000 << 16, 5000000, 0, 91 * Deg, 0, 1001 << 16, 0 }, new List<int>(l.Points).GetRange(0, 10));
        Assert.Equal(90 * Deg, l.X0);
        Assert.Equal(10, scan.Head.GetHRes().PPD, 2);
        Assert.Equal(20, scan.Head.GetVRes().PPD, 2);
        // PEnd is the pan of the last coil, 90 degrees.
        Assert.Equal(SphericalAngle.FromDeg(90).Units, scan.PEnd);
        // The area bottom, written as -180, reads back as 180 degrees.
        Assert.Equal(180, scan.Head.Areas[0].Bottom.Deg, 3);
        // mirror 90 degrees looks at the horizon, pan 90 degrees along -Y (the azimuth turns from x away from y)
        VD3 p = scan.Conf.Deflector.GetPointByFS(scan.Lines[1].Points[1], scan.Lines[1].Points[2], 6000000);
        Assert.True(p.Dist(new VD3(0, -6000000, 0)) < 10);
        File.Delete(fn);
    }
}
