/*
 * Prepares calibration adjustment for spherical scanners by comparing pictures of the same
 * directions taken from paired angular windows. The constructor picks the windows and one shared
 * sampling grid. GetDiffRSP calls ComputePictures, which resamples each window onto that grid and
 * records in m_roles which window fills which slot. GetDiffRSP then pairs the slots, builds
 * amplitude and distance difference layers, smooths the distance differences and packs the result
 * with grid parameters. q357 mode uses two windows spanning the whole scan, and the default mode
 * uses four narrow ones.
 */
using System;
using norlania.lib.math;
using norlania.lib.math.geom;
using LogW = melvania.lib.Gen.LogWin;

using melvania.lib.Gen;
using norlania.lib.math.io;
using melvania.lib.Interfaces;
using bs.CorrLib;

using melvania.processing.mflib.work;
using melvania.processing.mflib;
using melvania.processing.mflib.common;


namespace melvania.processing.mflib.project
{
  public class MFDoAdjustCalibr
  {
    MFScene InitScene;
    MFScan Scan;
    MFScene MyScn;
    double vres, hres;
    double X0, Y0, XLeft;
    int NX, NY;
    bool m_q357 = false;


    public MFDoAdjustCalibr( MFScene _proj )
      : this(_proj,false,false)
    { }

    /// <summary>
    /// Maps a role slot to a window index; ComputePictures fills it and GetDiffRSP reads it.
    /// </summary>
    int[] m_roles;

    public MFDoAdjustCalibr(MFScene _proj, bool qtop, bool q357)
    {

      InitScene = _proj;
      Scan = _proj.Scan;

      if ( !(Scan.Conf.Deflector is SphericalRayDeflector) )
        throw new Exception("Can't adjust calibration for non Spherical scanners");

      // Half the head's step, floored: a step of 0.036 degrees halves to 0.018 and is raised to
      // 0.025 degrees, stored in radians.
      vres = Math.Max(Scan.Head.GetVRes().RadiansPerPoint / 2, 0.025 * Math.PI / 180);
      hres = Math.Max(Scan.Head.GetHRes().RadiansPerPoint / 2, 0.025 * Math.PI / 180);

      m_q357 = q357;
      if (q357)
      {
        vres *= 2;
        hres *= 2;
      }

      // alim is the gap in degrees kept on each side of 180 in the default windows, giving ranges
      // 60–150 and 210–300 when it is 30.
      double alim = qtop ? 1 : 30;

      norlania.lib.math.SphericalAngle a = Scan.Head.GetAStart();
      double d1 = a.Deg;
      double d2 = Scan.Head.GetAEnd().Deg;

      double[] ranges = null;
      if (q357)
      {
        // Two windows over the scan's full start–end span, with ranges 45–179 and 181–315.
        ranges = new double[] {  d1, d2, 45,   179,
                               d1, d2, 181,   315};
      }
      else
        ranges = new double[] {
                  0, 7 , 60, 180   - alim,
                  0, 7 , 180   + alim, 300,

                  185 - 7, 185 , 60, 180   - alim,
                  185 - 7, 185 , 180   + alim, 300  };

      // Each window takes four consecutive degree values from ranges.
      var sas = SphericalArea.FromDegArray(ranges);
      MyScn = Scan.MakeScene(InitScene.Parm, sas);

      SphericalRayDeflector sdef = (SphericalRayDeflector)Scan.Conf.Deflector;

      if (q357)
      {
        X0 = SphericalAngle.DegToRadians(d1 );
        Y0 = SphericalAngle.DegToRadians(45);
        NX = (int)(SphericalAngle.DegToRadians(d2 - d1) / hres);
        NY = (int)(SphericalAngle.DegToRadians(105) / vres);

        // Above 32M cells the steps grow. The finer step first grows toward the coarser one, by at
        // most the excess factor, and any remaining factor is then split evenly through its square
        // root. With 64M cells and hres twice vres, scale is 2, vres doubles and nothing remains,
        // so the cell count halves.
        const int MAXND = 32 * 1024 * 1024;
        if ((long)NX * NY > MAXND)
        {
          double scale = ((double)NX * NY) / MAXND;
          if (hres > vres)
          {
            double scale1 = Math.Min(hres / vres, scale);
            vres *= scale1;
            scale /= scale1;

          }
          else
          {
            double scale1 = Math.Min(vres / hres, scale);
            hres *= scale1;
            scale /= scale1;
          }
          scale = Math.Sqrt(scale);
          hres *= scale;
          vres *= scale;

          NX = (int)(SphericalAngle.DegToRadians(d2 - d1) / hres);
          NY = (int)(SphericalAngle.DegToRadians(105) / vres);

        }
      }
      else
      {
        // The default grid starts at -2 degrees and spans 9 degrees across; vertically it starts
        // at 60 degrees and covers 120 - alim degrees.
        X0 = SphericalAngle.DegToRadians(- 2);
        Y0 = SphericalAngle.DegToRadians(60);
        NX = (int)(SphericalAngle.DegToRadians(7 + 2) / hres);
        NY = (int)(SphericalAngle.DegToRadians(120 - alim ) / vres);
      }

      // With an inverted pan the grid's left edge is mirrored, so the grid covers the negated
      // horizontal range.
      XLeft = sdef.PanInverted ? -X0 - hres * (NX - 1) : X0;
    }

    /// <summary>
    /// Выбор пикселей виде префабрикантов для дальнейшей анализа
    /// </summary>

    public RSPadM[] ComputePictures()
    {

      Scan.ClearChain(); MyScn.ClearChain();

      int nrsp = m_q357 ? 2 : 4;
      MFCatchSphPic[] procs = new MFCatchSphPic[nrsp];
      System.Collections.ArrayList heads = new System.Collections.ArrayList();
      RSPadM[] ansP = new RSPadM[nrsp];

      m_roles = new int[4];
      for (int ai = 0; ai < nrsp; ai++)
      {
        SphericalArea sa = MyScn.Angles[ai];
        double actw = Math.Abs(MyMath.RFraction((sa.Left.Deg + sa.Right.Deg) / 2, 360));
        double acth = MyMath.RFraction((sa.Bottom.Deg + sa.Top.Deg) / 2, 360);

        // row1 is 2 when the folded centre of the area's bottom–top range is negative, and 1
        // otherwise.
        int row1 = (acth < 0) ? 2 : 1;
        bool qhor;
        if (m_q357)
        {
          qhor = false;
          m_roles[row1 - 1] = ai;
        }
        else
        {
          // qhor is true when exactly one of "row 2" and "centre beyond 90 degrees" holds. colr
          // then takes 1^1=0, 2^1=3, 1^3=2 and 2^3=1, so each of the four combinations gets its
          // own slot.
          qhor = row1 == 2 ^ actw > 90;
          int colr = row1 ^ (qhor ? 3 : 1);
          m_roles[colr] = ai;
        }

        // All pictures share one grid, so GetDiffRSP can compare their cells index by index.
        ansP[ai] = new RSPadM( new GridRect(XLeft, hres, NX, Y0, vres, NY) );
        procs[ai] = new MFCatchSphPic(ansP[ai], row1, qhor, (SphericalRayDeflector)Scan.Conf.Deflector, null, true);
        MyScn.AddChain(ai, procs[ai], heads);
      }

      melvania.processing.mflib.common.MFProcess.ComputeChain(heads, "Collect Pictures");
      Scan.ClearChain();

      return ansP;
    }


    /// <summary>
    /// Подготовка карты дивиации 
    /// </summary>
    public RSPadCS GetDiffRSP()
    {
      var PAns = ComputePictures();

      {
        int maxint = 16;
        // The default layout puts the two pairs side by side with a 16-column gap: for an NX of
        // 100, NXI is 216 and the second pair starts at column 116.
        int NXI = 2 * NX + maxint;
        if (m_q357)
          NXI = NX;
        GridRect grid = new GridRect(X0, hres, NXI, Y0, vres, NY);
        var Difs = new RSPadM(grid);

        Difs.AddBedS("A0"); Difs.AddBedS("A1"); Difs.AddBedF("DA");
        var Z0 = (MemS)Difs.GetBedArray("A0");
        var Z1 = (MemS)Difs.GetBedArray("A1");
        var dZ = (MemF)Difs.GetBedArray("DA");

        Difs.AddBedI("D0"); Difs.AddBedI("D1"); Difs.AddBedI("DD");
        var D0 = (MemI)Difs.GetBedArray("D0");
        var D1 = (MemI)Difs.GetBedArray("D1");
        var DD = (MemI)Difs.GetBedArray("DD");

        Difs.AddBedB("bContr");


        // The first pair compares slot 0 with slot 3 (slot 1 in q357 mode); the second compares
        // slot 2 with slot 1.
        MemS A1a = (MemS)(PAns[m_roles[0]].GetBedArray("A"));
        MemS A1b = (MemS)(PAns[m_roles[m_q357 ? 1 : 3]].GetBedArray("A"));

        MemS A2a = null, A2b = null;
        MemI D1a = (MemI)(PAns[m_roles[0]].GetBedArray("D"));
        MemI D1b = (MemI)(PAns[m_roles[m_q357 ? 1 : 3]].GetBedArray("D"));

        MemI D2a = null, D2b = null;
        if (!m_q357)
        {
          A2a = (MemS)(PAns[m_roles[2]].GetBedArray("A"));
          A2b = (MemS)(PAns[m_roles[1]].GetBedArray("A"));

          D2a = (MemI)(PAns[m_roles[2]].GetBedArray("D"));
          D2b = (MemI)(PAns[m_roles[1]].GetBedArray("D"));
        }

        for (int x = 0; x < NX; x++)
          for (int y = 0; y < NY; y++)
          {
            short a1 = A1a[x, y];
            short b1 = A1b[x, y];
            Z0[x, y] = a1;
            Z1[x, y] = b1;

            D0[x, y] = D1a[x, y];
            D1[x, y] = D1b[x, y];


            // Differences are written only where both amplitudes are non-zero. dZ is ten thousand
            // times the log ratio, so 1000 and 1010 give about 99.5.
            if (a1 != 0 && b1 != 0)
            {
              dZ[x, y] = ((float)(Math.Log((double)b1 / a1) * 10000));
              DD[x, y] = D1[x, y] - D0[x, y];
            }
            if (!m_q357)
            {
              short a2 = A2a[x, y];
              short b2 = A2b[x, y];
              Z0[x + NX + maxint, y] = a2;
              Z1[x + NX + maxint, y] = b2;

              D0[x + NX + maxint, y] = D2a[x, y];
              D1[x + NX + maxint, y] = D2b[x, y];


              if (a2 != 0 && b2 != 0)
              {
                dZ[x + NX + maxint, y] = ((float)(Math.Log((double)b2 / a2) * 10000));

                DD[x + NX + maxint, y] = (D2b[x, y] - D2a[x, y]);
              }

            }



          }

        Smooth(DD, 100000);

        RayInfoEx _ri = Scan.Conf;
        SphericalRayDeflector rDefl = ((SphericalRayDeflector)_ri.Deflector);

        // The same fixed factor rescales the layers and turns X0 and Y0 into integers for the scan
        // parameters.
        double scale = 4.272282972352698e+07;

        Difs = Difs.Scale(scale);

        // Cells per full turn: a step of 0.025 degrees gives 14400.
        int NKX = MyMath.IRound((2 * Math.PI) / hres);
        int NKY = MyMath.IRound((2 * Math.PI) / vres);

        var pad = new ScanRect();

        int shift1 = 0, shift2 = 0;
        if ( !m_q357)
        {
         shift1 = NX;
         shift2 = NX + maxint;
        }

        // shift1 and shift2 are NX and NX + 16 in the default layout and 0 in q357 mode. The last
        // argument is -1 for an inverted pan.
        ScanRect.SetIntParams(pad.ScanRectData,
         /*NKXQ*/ NXI, /*NKYQ*/ NY,
         /*NKXA*/ NX, /*NKXB*/ shift1, /*NKXC*/ shift2, NKX, NKY,
         /*x0 */  MyMath.IRound(X0 * scale), /*xq0*/ MyMath.IRound(X0 * scale), /*y0*/ MyMath.IRound(Y0 * scale), rDefl.PanInverted ? -1 : 1);


        return new RSPadCS(Difs, pad,
          new FGetPoint(rDefl.GetPointByFS));
      }
    }


    /// <summary>
    /// Replaces each non-zero cell with a weighted mean of its 5×5 neighbourhood, using weight 8 -
    /// (dx²+dy²): 8 at the centre, 7 and 6 beside it, 4 and 3 two steps out, with corners excluded.
    /// Neighbours that differ from the centre by plim or more are ignored. The centre always
    /// counts, so the weight sum is at least 8. Results go to vl first, so every cell is averaged
    /// from unsmoothed values.
    /// </summary>
    void Smooth(MemI DD, int plim)
    {
      LogW.Default.LogMaint.WriteLine("Smoothing on");

      int nx = DD.NX, ny = DD.NY;

      MemI vl = new MemI(nx, ny);
      for (int x = 0; x < nx; x++)
        for (int y = 0; y < ny; y++)
        {
          int mid = DD[x, y];
          if (mid == 0) continue;

          int sum = 0;
          double dsum = 0;
          for (int dx = -2; dx <= 2; dx++)
          {
            int x1 = x + dx;
            if (x1 < 0 || x1 >= nx) continue;

            for (int dy = -2; dy <= 2; dy++)
            {
              int y1 = y + dy;
              if (y1 < 0 || y1 >= ny) continue;

              int w = 8 - (dx * dx + dy * dy);
              if (w <= 0) continue;

              int dd = DD[x1, y1];
              if (Math.Abs(dd - mid) >= plim) continue;

              sum += w;
              dsum += dd * w;
            }
          }

          vl[x, y] = MyMath.IRound(dsum / sum);

        }

      for (int x = 0; x < nx; x++)
        for (int y = 0; y < ny; y++)
          DD[x, y] = vl[x, y];
    }
  }
}
