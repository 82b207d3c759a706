/*
 * Builds synthetic .c3d scans (a flat wall, a box room, a two-face scan) and checks what mflib
 * makes of them: point-cloud and grid files, markers, meshes, filters, plane normals, phase
 * resolving, face differences and filter XML. ScanFile writes the header strings and coil records,
 * and Subscene reads the file back into a scene with optional sub-areas. BuildPack runs one save
 * pack through the subscene's non-public BuildPack. Angles are in fixed-point units of Deg per
 * degree, and distances are in micrometres.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BsStructScanApi;
using bs.CorrLib;
using melvania.lib.Interfaces;
using melvania.processing.mflib.common;
using melvania.processing.mflib.helper;
using melvania.processing.mflib.project;
using melvania.processing.mflib.readc3d;
using melvania.processing.mflib.resolve;
using melvania.processing.mflib.work;
using melvania.sc.SurphBridge;
using norlania.lib.math;
using norlania.lib.math.geom;
using norlania.lib.math.io;
using norlania.lib.math.scan;
using Xunit;

[Collection("ModuleManager.Instance")]
public class PointCloudTests
{
    /// <summary>
    /// 2^28 units make a full turn, so one degree is about 745654 units.
    /// </summary>
    const double Deg = 268435456.0 / 360;

    // A .c3d static scan: one coil per pan (degrees), mirror m0..m1 by step; f gives (amp, dist).
    static string ScanFile(double[] pans, double m0, double m1, double step, Func<double, double, int[]> f)
    {
        string fn = Path.GetTempFileName();
        var ms = new MemoryStream();
        var sw = new BinaryWriter(ms);
        sw.Write(4); sw.Write(0); sw.Write(0); sw.Write(0);
        foreach (double p in pans)
        {
            // Points per coil count both ends of the mirror range: 88..92 by 0.5 gives 9.
            int np = (int)Math.Round((m1 - m0) / step) + 1;
            // Each coil starts with the tag 4 and a length that counts twelve zero ints (48 bytes)
            // plus np records of 16 bytes.
            sw.Write(4); sw.Write(48 + 16 * np); for (int i = 0; i < 12; i++) sw.Write(0);
            for (int i = 0; i < np; i++)
            {
                int[] ad = f(p, m0 + i * step);
                // Each record holds pan and mirror in Deg units, then the amplitude and distance
                // from f.
                sw.Write((int)Math.Round(p * Deg)); sw.Write((int)Math.Round((m0 + i * step) * Deg)); sw.Write(ad[0]); sw.Write(ad[1]);
            }
        }
        using (var w = new BinaryWriter(File.Create(fn)))
        {
            // Densities are 1/step per degree, the pan limits come from the first and last pan,
            // and ScanAreas gives the pan range then the mirror range.
            foreach (string c in new[] { "HDens=" + 1 / step, "VDens=" + 1 / step, "LeftAngle=" + pans[0], "RightAngle=" + pans[pans.Length - 1],
                "ScanAreas=" + pans[0] + "," + pans[pans.Length - 1] + "," + m0 + "," + m1 })
                C3DReaderTests.Rec(w, 0, Encoding.ASCII.GetBytes(c));
            // The header strings go in as records of type 0, then all coil data as one record of
            // type 500.
            C3DReaderTests.Rec(w, 500, ms.ToArray());
        }
        return fn;
    }

    static double[] Steps(double a, double b, double step)
    {
        var l = new List<double>();
        // The 1e-9 slack keeps summed float error from dropping the last step, and rounding to 6
        // decimals trims the drift: -2..2 by 0.5 gives 9 values.
        for (double x = a; x <= b + 1e-9; x += step) l.Add(Math.Round(x, 6));
        return l.ToArray();
    }

    // A wall at x = 5 m with a bright disc of 50 mm radius around (5 m, -87.3 mm, 0), at pan 1 degree.
    static string WallScan(double p0, double p1, double m0, double m1, double step)
    {
        var d = new SphericalRayDeflector();
        return ScanFile(Steps(p0, p1, step), m0, m1, step, (p, m) =>
        {
            // Scaling the unit direction by 5e6 / u.X puts it on the plane x = 5 m, so 5e6 / u.X
            // is also the ray length.
            VD3 u = d.GetPointByFS((int)Math.Round(m * Deg), (int)Math.Round(p * Deg), 1);
            VD3 q = u * (5e6 / u.X);
            // The amplitude is 9000 inside the disc around y = -87275, z = 0 and 1000 elsewhere.
            return new[] { (q.Y + 87275) * (q.Y + 87275) + q.Z * q.Z < 50000.0 * 50000.0 ? 9000 : 1000, (int)Math.Round(5e6 / u.X) };
        });
    }

    static MFSubscene Subscene(string fn, params double[] lrbt)
    {
        MFScene sc = C3DScanReader.Read(fn).MakeScene(new MFFiltersExt(), null);
        if (lrbt.Length == 0)
            return new MFSubscene(sc, sc.Parm);
        // Takes four values per sub-area, in degrees, turned into angles. The marker test passes
        // eight, which makes two areas.
        return new MFSubscene(sc, sc.Parm, Array.ConvertAll(lrbt, SphericalAngle.FromDeg));
    }

    static void BuildPack(MFSubscene sub, IMFParamsPack pack)
    {
        // BuildPack is not public, so it is found by its signature among the non-public instance
        // methods.
        typeof(MFSubscene).GetMethod("BuildPack", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IMFParamsPack) }, null)
            .Invoke(sub, new object[] { pack });
    }

    [Fact]
    public void SceneSavesItsPointCloudAndGrid()
    {
        // Pans -2..2 and mirror 88..92 by 0.5 give 9 × 9 = 81 points, the count in the PTB header.
        string fn = WallScan(-2, 2, 88, 92, 0.5);
        MFSubscene sub = Subscene(fn);
        var pack = new MFSavePointCloudPack { Name = fn + ".ptb", PTBRes = 10 };
        BuildPack(sub, pack);
        using (var r = new BinaryReader(File.OpenRead(pack.Name)))
        {
            Assert.Equal("PTB1", Encoding.ASCII.GetString(r.ReadBytes(4)));
            // The resolution of 10 is stored as a double, and the coordinates that follow are ints
            // in units of 10 µm.
            Assert.Equal(10, r.ReadDouble());
            Assert.Equal(81, r.ReadInt32());
            // first record: pan -2, mirror 88 on the wall at x = 5 m
            VD3 p = new VD3(r.ReadInt32() * 10.0, r.ReadInt32() * 10.0, r.ReadInt32() * 10.0);
            // The expected length is 5e6 divided by cos 2° twice, since the point is 2° off in
            // both pan and mirror. It must match within 20 µm.
            Assert.True(p.Dist(new SphericalRayDeflector().GetPointByFS((int)Math.Round(88 * Deg), (int)Math.Round(-2 * Deg), 5e6 / Math.Cos(2 * Math.PI / 180) / Math.Cos(2 * Math.PI / 180))) < 20);
            // The first point lies outside the bright disc, so its amplitude is 1000, stored
            // shifted left by 16 bits.
            Assert.Equal(1000 << 16, r.ReadInt32());
        }
        var btx = new MFSavePointCloudPack { Fmt = "btx", Name = fn + ".btx" };
        BuildPack(sub, btx);
        Assert.Equal(btx.Name, btx.Result);
        // The btx file holds 32 + 16 bytes plus 8 × 8 cells of 16 bytes.
        Assert.Equal(32 + 16 + 8 * 8 * 16, new FileInfo(btx.Name).Length);
        // PStart: the middle of pan -2..2
        Assert.Equal(0, BitConverter.ToInt32(File.ReadAllBytes(btx.Name), 24));
        // filters: nothing lies beyond 6 m
        sub.Parm.Filters.UseMinDist = true;
        sub.Parm.Filters.MinDist = 6;
        pack.Name = fn + ".none.ptb";
        BuildPack(sub, pack);
        // Every point lies at about 5 m, so none pass MinDist 6, no file is written and Result
        // stays null.
        Assert.Null(pack.Result);
        Assert.False(File.Exists(pack.Name));
        Assert.Throws<FileNotFoundException>(() => C3DScanReader.Read(fn + ".none"));
        // the scan-layout picture maps its pixels back to points and points to pixels
        var sc = new melvania.processing.mflib.LScene(Subscene(fn).ComputeAmpPicture(2, 1000000, true, false), new SphericalRayDeflector());
        // Both points lie on the wall, so their midpoint does too. FindPoint places it in pixel
        // (4, 2) with x still about 5e6.
        VD3 q = (sc.GetPoint(4, 2) + sc.GetPoint(5, 3)) * 0.5;
        double x, y;
        Assert.True(sc.FindPoint(ref q, out x, out y));
        Assert.Equal(new[] { 4.0, 2.0 }, new[] { x, y });
        Assert.InRange(q.X, 5e6 - 100, 5e6 + 100);
    }

    [Fact]
    public void MarkerOnTheWallIsFound()
    {
        // A finer 0.1° scan over pan -3..3. The sub-areas are pan -2..2 with mirror 88..92, and
        // pan -3..-2 with mirror 87..88.
        MFSubscene sub = Subscene(WallScan(-3, 3, 87, 93, 0.1), -2, 2, 88, 92, -3, -2, 87, 88);
        // Both markers start from the same guess. One is found on the disc and the other ends up
        // Empty.
        var mrk = new[] { new MarkerAA("M1", 5e6, 0, 0, MarkerType.Circular), new MarkerAA("M2", 5e6, 0, 0, MarkerType.Circular) };
        Hashtable ht;
        sub.FindMarkersVV(mrk, true, out ht, new MFMarkersOptions(), false);
        Assert.Equal(MarkerType.Circular, mrk[0].Type);
        Assert.True(mrk[0].Point3D.Dist(new VD3(5e6, -87275, 0)) < 5000, mrk[0].Point3D.ToString());
        // PointSph.X in Deg units puts the found marker at pan 1°, where the disc was painted.
        Assert.Equal(1, mrk[0].PointSph.X / Deg, 1);
        // p1 must come out near the disc's 50000 µm radius.
        Assert.InRange(mrk[0].p1, 45000, 55000);
        Assert.Equal(MarkerType.Empty, mrk[1].Type);
        Assert.True(ht.ContainsKey("M1"));
    }

    [Fact]
    public void TwoMeshesInARowOnOneScene()
    {
        string fn = WallScan(-2, 2, 88, 92, 0.5);
        MFSubscene sub = Subscene(fn);
        sub.CreateMesh(fn + "1.obj", Deg, 1000000);
        sub.CreateMesh(fn + "2.obj", Deg, 1000000);
        Assert.Contains(File.ReadAllLines(fn + "1.obj"), l => l.StartsWith("f "));
        // A second mesh on the same subscene must give a file identical to the first.
        Assert.Equal(File.ReadAllLines(fn + "1.obj"), File.ReadAllLines(fn + "2.obj"));
    }

    static int SavedPoints(MFSubscene sub)
    {
        var pack = new MFSavePointCloudPack { Name = Path.GetTempFileName(), PTBRes = 10 };
        BuildPack(sub, pack);
        using (var r = new BinaryReader(File.OpenRead(pack.Name)))
            return BitConverter.ToInt32(r.ReadBytes(16), 12);
    }

    [Fact]
    public void FiltersDropGrazingPointsAndSmallPatches()
    {
        // a wall at 5 m meets the beam at less than 30.25 degrees beyond 59.75 degrees of elevation:
        // of mirror 20..160 only 30.5..149.5 stay
        MFSubscene sub = Subscene(WallScan(-2, 2, 20, 160, 0.5));
        sub.Parm.Filters.UseIncAngle = true;
        sub.Parm.Filters.IncidenceAngle = 30.25;
        // 9 pans times 239 mirror steps, since 30.5..149.5 by 0.5 has 239 values.
        Assert.Equal(9 * 239, SavedPoints(sub));
        // 5 m all round on mirror 90..100 and a patch of 3 x 3 points on mirror 80..81
        sub = Subscene(ScanFile(Steps(0, 4, 0.5), 80, 100, 0.5, (p, m) => new[] { 1000, m >= 90 || (m <= 81 && p <= 1) ? 5000000 : 0 }));
        sub.Parm.Filters.UseMinAreaSize = true;
        sub.Parm.Filters.MinAreaSize = 10;
        // MinAreaSize 10 drops the 9-point patch and leaves 9 pans × 21 mirror steps. With 9 the
        // patch stays.
        Assert.Equal(9 * 21, SavedPoints(sub));
        sub.Parm.Filters.MinAreaSize = 9;
        Assert.Equal(9 * 21 + 9, SavedPoints(sub));
    }

    [Fact]
    public void NormalsGiveOnePlanePerWallOfARoom()
    {
        // the replay's room: walls at x = 3 and -5 m and y = +-3 m, floor and ceiling 1.5 m below and above
        var d = new SphericalRayDeflector();
        string fn = ScanFile(Steps(0, 185, 0.5), 45, 315, 0.5, (p, m) =>
        {
            VD3 u = d.GetPointByFS((int)Math.Round(m * Deg), (int)Math.Round(p * Deg), 1);
            // r is the nearest of the x = 3, x = -5, |y| = 3 and |z| = 1.5 planes along the ray. 9
            // fills the x term facing away from a wall and never wins, because some other face is
            // always nearer.
            double r = Math.Min(Math.Min(u.X > 0 ? 3 / u.X : 9, u.X < 0 ? -5 / u.X : 9), Math.Min(3 / Math.Abs(u.Y), 1.5 / Math.Abs(u.Z)));
            return new[] { 1000, (int)Math.Round(r * 1e6) };
        });
        // MakeCloud works on a 0.5° spherical image and writes its planes to the file named by fn
        // + "n_pln.txt".
        MFNormalCloud.MakeCloud(Subscene(fn).GetSphericalImage(0.5 * Math.PI / 180), d, fn + "n");
        // a plane line: index, normal (from the scanner towards the face), distance (um), points
        var faces = new[] { new VD3(1, 0, 0), new VD3(-1, 0, 0), new VD3(0, 1, 0), new VD3(0, -1, 0), new VD3(0, 0, -1), new VD3(0, 0, 1) };
        double[] dist = { 3e6, 5e6, 3e6, 3e6, 1.5e6, 1.5e6 };
        var count = new int[6];
        foreach (string s in File.ReadAllLines(fn + "n_pln.txt"))
        {
            double[] v = Array.ConvertAll(s.Split(' '), x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture));
            // A plane must match one face's normal within 0.02 and that face's distance within 2
            // mm.
            int f = Array.FindIndex(faces, n => n.Dist(new VD3(v[1], v[2], v[3])) < 0.02);
            Assert.True(f >= 0 && Math.Abs(v[4] - dist[f]) < 2000, s);
            count[f]++;
        }
        // the normals of floor and ceiling have no azimuth, so their points fall into many runs
        Assert.Equal(new[] { 1, 1, 1, 1 }, new[] { count[0], count[1], count[2], count[3] });
        Assert.True(count[4] > 0 && count[5] > 0);
    }

    [Fact]
    public void StaticScanHoldsTheRoomOnceAndItsPictureEveryPoint()
    {
        string fn = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".c3d");
        var events = new List<ScanPhaseEvent>();
        var ss = ScanTests.StaticStarter(fn, events, ZPolygon.FromFullVolume().ToDoubleArray());
        Assert.True(ss.Run(null));
        // The writer is closed before the file is read back.
        ss.ScanWriter.Close();
        Assert.Equal(ScanPhaseEvent.EndScan, events[events.Count - 1]);
        MFScan scan = C3DScanReader.Read(fn);
        // every point lies on a face of the replay's room (x = 3 or -5 m, |y| = 3 m, |z| = 1.5 m), pan 0..185
        int n = 0, p0 = int.MaxValue, p1 = int.MinValue;
        foreach (MFPtsLine l in scan.Lines)
            for (int k = 0; k < 5 * l.NPts; k += 5, n++)
            {
                // Each point is 5 ints: indices 1 and 2 are the angles and index 4 is the distance
                // in µm, which 1e-6 turns into metres.
                VD3 p = scan.Conf.Deflector.GetPointByFS(l.Points[k + 1], l.Points[k + 2], l.Points[k + 4]) * 1e-6;
                // Every point must be within 1 mm of some face of the room.
                Assert.InRange(Math.Min(Math.Min(Math.Abs(p.X - 3), Math.Abs(p.X + 5)), Math.Min(Math.Abs(Math.Abs(p.Y) - 3), Math.Abs(Math.Abs(p.Z) - 1.5))), 0, 0.001);
                p0 = Math.Min(p0, l.Points[k + 2]);
                p1 = Math.Max(p1, l.Points[k + 2]);
            }
        Assert.InRange(p0 / Deg, 0, 0.5);
        Assert.InRange(p1 / Deg, 184, 185);
        // the scan-layout picture at 0.1 degree: two halves of 185 / 0.1 columns, every point in a pixel of its own
        RSPadCS pic = Subscene(fn).ComputeAmpPicture(10, int.MaxValue, true, false);
        MemS a = (MemS)pic.RSP.GetBedArray("A");
        Assert.InRange(a.NX, 2 * 1840 + 16, 2 * 1852 + 16);
        int m = 0;
        for (int x = 0; x < a.NX; x++)
            for (int y = 0; y < a.NY; y++)
                m += a[x, y] != 0 ? 1 : 0;
        Assert.Equal(n, m);
    }

    /// <summary>
    /// Keeps only the distances of the last resolved line passed to it.
    /// </summary>
    class Keep : MFProcessResolvedPoints
    {
        public int[] Dist;
        public override void Process(MFResolvedPtsLine l) { Dist = Array.ConvertAll(l.Points, p => p.Dist); }
        public override void Abort() { }
        public override void DoClose() { }
    }

    [Fact]
    public void PhasesResolveToDistanceAndDisparities()
    {
        // The two corr entries carry 1500000 and 1650000, the same values Ph uses as wavelengths.
        var conf = new RayInfoEx(new SphericalRayDeflector(), new IRayCorrData[] { new RayCorrData(1500000, 100), new RayCorrData(1650000, 91) });
        // 20 points of 7 ints each.
        var line = new MFPtsLine(MFPtsType.Phases, 7, 20, 0, 1);
        for (int i = 0; i < 20; i++)
        {
            double d = 7345000 + 1000 * i;
            // Each record holds the count 2 and two angles, then an amplitude and a phase per
            // wavelength. The first phase is for d + 20 mm, which builds in a 20000 µm disparity.
            int[] rec = { 2, (int)(90 * Deg), (int)(60 * Deg), 1000 << 16, Ph(d + 20000, 1500000), 1000 << 16, Ph(d, 1650000) };
            Array.Copy(rec, 0, line.Points, 7 * i, 7);
        }
        var res = new MFResolve(conf);
        var keep = new Keep();
        var disp = new MFCollectDisparities(conf);
        res.AddProcessor(keep);
        res.SetTBProc(disp);
        res.Process(line);
        // Point 3 lies at 7345000 + 3 × 1000 = 7348000 µm. The band is ±21 mm because the two
        // phases disagree by 20 mm.
        Assert.InRange(keep.Dist[3], 7348000 - 21000, 7348000 + 21000);
        Assert.InRange(disp.GetResult()[0], 19000, 21000);
        // A MaxResolveDist of 5 m is below the 7.3 m range, so the point resolves to 0.
        conf.MaxResolveDist = 5e6;
        res = new MFResolve(conf);
        res.AddProcessor(keep);
        res.Process(line);
        Assert.Equal(0, keep.Dist[3]);
    }

    static int Ph(double d, int wl)
    {
        // The fraction of a wavelength becomes a 32-bit phase, so d = wl / 4 gives 2^30.
        return (int)(uint)(d / wl % 1 * 4294967296.0);
    }

    /// <summary>
    /// A deflector of another type, used only to make MFDoAdjustCalibr refuse the scene.
    /// </summary>
    class OtherDeflector : IRayDeflector
    {
        public VD3 GetPointByFS(int ax, int ay, double dist) { return new VD3(); }
        public bool BackCalc(bool f, double az, double el, double r, out double o1, out double o2, out double o3) { o1 = o2 = o3 = 0; return false; }
        public double HAspect() { return 1; }
        public double VAspect() { return 1; }
        public void ToProj(ref VD3 p, ref VD3 uv) { }
        public void FromProj(ref VD3 uv, ref VD3 p) { }
    }

    [Fact]
    public void TwoFaceScanGivesTheFaceDifference()
    {
        var pans = new List<double>(Steps(0, 7, 0.5));
        pans.AddRange(Steps(178, 185, 0.5));
        // Two faces, pans 0..7 and 178..185. Mirror below 180° gives amplitude 1000 at 5 m, and
        // above it gives 1100 at 5.001 m.
        string fn = ScanFile(pans.ToArray(), 60, 300, 0.5, (p, m) => m < 180 ? new[] { 1000, 5000000 } : new[] { 1100, 5001000 });
        MFScan scan = C3DScanReader.Read(fn);
        RSPadCS diff = new MFDoAdjustCalibr(scan.MakeScene(new MFFiltersExt(), null), false, false).GetDiffRSP();
        MemI dd = (MemI)diff.RSP.GetBedArray("DD");
        MemF da = (MemF)diff.RSP.GetBedArray("DA");
        int n = 0, n1 = 0;
        for (int x = 0; x < dd.NX; x++)
            for (int y = 0; y < dd.NY; y++)
                if (dd[x, y] != 0)
                {
                    n++;
                    n1 += dd[x, y] == 1000 ? 1 : 0;
                    // Where the faces overlap, DA must be 10000·ln(1.1), the log of the 1100/1000
                    // amplitude ratio, to whole units. Most DD cells hold the 1000 µm range step.
                    Assert.Equal(10000 * Math.Log(1.1), da[x, y], 0);
                }
        Assert.True(n > 1000 && n1 > 0.75 * n, n + " " + n1);
        scan.Conf.Deflector = new OtherDeflector();
        // With OtherDeflector in place, the constructor throws exactly Exception.
        Assert.Throws<Exception>(() => new MFDoAdjustCalibr(scan.MakeScene(new MFFiltersExt(), null), false, false));
    }

    [Fact]
    public void FilterParametersXmlRoundTrip()
    {
        var p = new ProjectParameters { MajorVersion = 2, ProcessingClass = "pc", CentralDistance = 3e6, Algorithm = ResolveAlgorithm.Standard };
        p.Filters.UseMaxDist = true;
        p.Filters.MaxDist = 40;
        string fn = Path.GetTempFileName();
        MFFiltersParametersHelper.SaveToFile(p, fn);
        // Save to file, read it back, then convert to an XML string and back before comparing.
        ProjectParameters q = MFFiltersParametersHelper.ConvertFromXMLstring(MFFiltersParametersHelper.ConvertToXMLstring(MFFiltersParametersHelper.ReadFromFile(fn)));
        Assert.Equal(new object[] { 2, "pc", 3e6, ResolveAlgorithm.Standard, true, 40.0 },
            new object[] { q.MajorVersion, q.ProcessingClass, q.CentralDistance, q.Algorithm, q.Filters.UseMaxDist, q.Filters.MaxDist });
    }
}
