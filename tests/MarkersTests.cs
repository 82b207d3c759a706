/*
 * Tests marker search on a synthetic grey picture and the alignment of marker files saved to a
 * temp folder. Picture paints checkerboard crosses into layer "A" of a fresh pad, and Mrk saves n
 * markers moved by a shift. The alignment test runs MarkerFilesAlign three times over the same
 * files. Each run is checked through what it writes: the averaged markers, the .tra transforms
 * beside the inputs and the statistics text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using melvania.processing.markers.align;
using melvania.processing.markers.io;
using melvania.processing.markers.search;
using norlania.lib.math.geom;
using Xunit;

public class MarkersTests
{
    // Grey picture with checkerboard crosses (two bright, two dark quadrants) of radius 20 px.
    static RSPadM Picture(int nx, int ny, int[,] centres)
    {
        RSPadM rsp = new RSPadM(new GridRect(0, 1, nx, 0, 1, ny));
        MemS a = rsp.AddBedS("A");
        for (int x = 0; x < nx; x++)
            for (int y = 0; y < ny; y++)
            {
                short v = 8000;
                for (int k = 0; k < centres.GetLength(0); k++)
                {
                    int dx = x - centres[k, 0], dy = y - centres[k, 1];
                    // Inside a radius of 20 px (400 = 20²) the sign of dx*dy picks the quadrant:
                    // 15000 where dx and dy share a sign, 3000 where they differ and 9000 on the
                    // two axes through the centre. Outside every disc the value stays 8000, and a
                    // later centre overwrites an earlier one where discs overlap.
                    if (dx * dx + dy * dy <= 400) v = (short)(dx * dy > 0 ? 15000 : dx * dy < 0 ? 3000 : 9000);
                }
                a[x, y] = v;
            }
        return rsp;
    }

    [Fact]
    public void CrossMarkersAreFoundAtTheirPlaces()
    {
        int[,] c = { { 50, 40 }, { 140, 80 } };
        CrossMarkerSearch cs = new CrossMarkerSearch(Picture(200, 120, c));
        MarkerInPic[] found = cs.FindMarkers(7, 10);
        Assert.Equal(2, found.Length);
        for (int k = 0; k < 2; k++)
            Assert.Contains(found, m => Math.Abs(m.ix - c[k, 0]) <= 1 && Math.Abs(m.iy - c[k, 1]) <= 1);
        string png = Path.GetTempFileName();
        RSPadM layers = cs.GenMrkLayers(found, png);
        // The pixel 32 px to the right of the first centre, (82, 40), is expected set in the
        // bTarget mask.
        Assert.True(layers.GetBedBitMask("bTarget")[50 + 32, 40]);
        Assert.True(new System.IO.FileInfo(png).Length > 0);
        File.Delete(png);
    }

    static string Mrk(string dir, string name, VD3 shift, int n)
    {
        List<MarkerAA> l = new List<MarkerAA>();
        for (int i = 0; i < n; i++)
            l.Add(new MarkerAA("M" + i, 1000000 * (i % 2) + shift.X, 2000000 * (i / 2) + shift.Y, 300000 * i + shift.Z, MarkerType.Circular));
        string fn = Path.Combine(dir, name);
        MarkerIO.Save(l, fn, 1000, null);
        return fn;
    }

    [Fact]
    public void ShiftedMarkerFilesAlignOntoTheBase()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mrk" + Guid.NewGuid().ToString("N"))).FullName;
        string a = Mrk(dir, "a.mrk", new VD3(), 4), b = Mrk(dir, "b.mrk", new VD3(50000, -20000, 7000), 4);
        string outm = Path.Combine(dir, "avg.mrk"), csv = Path.Combine(dir, "stat.csv");
        double[] err;
        // -base keeps the first file a as the reference, and b, moved by (50000, -20000, 7000),
        // must be brought back onto it.
        new MarkerFilesAlign(new List<string> { a, b }, new List<string> { "-base", "-outmrk:" + outm, "-outcsv:" + csv, "-outtrans" }).Process(out err);
        Assert.True(err[2] < 1 && err[0] < 1);
        List<MarkerAA> avg = MarkerIO.Load(outm, 0);
        Assert.Equal(4, avg.Count);
        Assert.True(avg.Find(m => m.Name == "M3").Point3D.Dist(new VD3(1000000, 2000000, 900000)) < 1);
        // The .tra written beside b maps b's shift vector to the origin, so it undoes the shift.
        Matr t = Matr.LoadMatr(Path.ChangeExtension(b, "tra"));
        Assert.True(t.Apply(new VD3(50000, -20000, 7000)).Dist(new VD3()) < 1);
        // The statistics are read from a .txt with the csv's name, whose first line starts with
        // scan b and its 4 matched pairs.
        Assert.StartsWith("b\t4\t", File.ReadAllLines(Path.ChangeExtension(csv, "txt"))[0]);

        // two common markers: no transform is fitted, the scan is reported with 0 pairs and -1
        string c = Mrk(dir, "c.mrk", new VD3(50000, 0, 0), 2);
        new MarkerFilesAlign(new List<string> { a, c }, new List<string> { "-base", "-outcsv:" + csv }).Process(out err);
        Assert.Equal("c\t0\t-1", File.ReadAllLines(Path.ChangeExtension(csv, "txt"))[0]);
        // err[3] is the full 50000 offset of c's markers, to three decimals.
        Assert.Equal(50000, err[3], 3);

        // a run without -base after those with it keeps its first file in place
        new MarkerFilesAlign(new List<string> { b, a }, new List<string> { "-outtrans" }).Process(out err);
        // The transform written for b in this run is the identity, so (1, 2, 3) maps to itself.
        Assert.True(Matr.LoadMatr(Path.ChangeExtension(b, "tra")).Apply(new VD3(1, 2, 3)).Dist(new VD3(1, 2, 3)) < 1e-6);
        Directory.Delete(dir, true);
    }
}
