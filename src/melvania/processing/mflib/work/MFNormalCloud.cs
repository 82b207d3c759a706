/*
 * Estimates surface normals from a distance picture and groups them into dominant planes.
 * MakeCloud derives a normal for each pixel from neighbouring distances, writes a normal-map
 * bitmap and a direction histogram, and passes each normal's direction and plane distance to a
 * BlockList. Once all pixels are added, Process packs them into bit-interleaved codes and sorts
 * them, so that close directions and distances lie near each other. It then finds dense runs,
 * merges nearby runs into at most 100 planes, writes statistics files and adds one point per plane
 * to the cloud, which MakeCloud closes afterwards.
 */
using System;
using System.Collections.Generic;

using System.IO;
using norlania.lib.math;
using norlania.lib.math.geom;
using norlania.lib.math.io;

using System.Drawing;
using System.Drawing.Imaging;

using melvania.lib.Interfaces;
using bs.CorrLib;

namespace melvania.processing.mflib.work
{
  /// <summary>
  /// A run of sorted codes sharing one coarse cell. ind and len locate the run in the code list,
  /// kd, kx and ky are the cell coordinates with their two lowest bits dropped, and active marks
  /// runs not yet claimed by a cluster.
  /// </summary>
  struct BRef : IComparable<BRef>
  {
    internal int ind;
    internal int len;
    internal short kd;
    internal short kx;
    internal short ky;
    internal short active;

    public int CompareTo(BRef other)
    {
      // Negated so that sorting puts the longest runs first.
      return -len.CompareTo(other.len);

    }

    public int Dist(ref BRef other)
    {
      return Math.Abs(kd - other.kd) + Math.Abs(kx - other.kx) + Math.Abs(ky - other.ky);
    }

  }

  class BlockList
  {
    int NS;
    double dmin;
    List<uint> arr = new List<uint>();

    internal BlockList(int _NS, double _dmin)
    {
      NS = _NS;
      dmin = _dmin;
    }

    internal void Add(double d, double cx, double cy)
    {
      // Distances below dmin are dropped. dz is 1024 times the log of d/dmin, so d = e·dmin gives
      // 1024; values of 8191 and above would not fit 13 bits and are dropped too.
      if (d < dmin) return;

      double dz = Math.Log(d / dmin) * 1024;
      if (dz >= 8191)
        return;

      // cx in [0,1) maps to 0..2·NS, with the upper end wrapping to 0, and cy maps to 0..NS
      // clamped to NS-1; with an NS of 512 these fit 10 and 9 bits.
      int kx = MyMath.Round(cx * 2 * NS);
      int ky = MyMath.Round(cy * NS);
      if (kx == 2 * NS)
        kx = 0;
      if (ky >= NS)
        ky = NS - 1;

      int block_d = MyMath.Round(dz);
      uint code = Pack13_10_9(block_d, kx, ky);
      arr.Add(code);

    }

    internal void Process(string OutPts, PTBFileSave fs)
    {
      arr.Sort();

      int count = arr.Count;

      // For each of nine levels j, codes whose XOR is below 8^j share a cell once their j lowest
      // bits per coordinate are dropped. This pass builds, for each level, a histogram of
      // floor(log2) of run lengths and writes it as CSV, with one row per length class and one
      // column per level.
      int maxb = NBit(count) + 1;
      int nDist = 9;
      int[,] log2 = new int[nDist, maxb];
      int[] ip = new int[nDist];

      for (int i = 1; i < count; i++)
      {
        uint cur = arr[i];
        uint dmask = 1;
        for (int j = 0; j < nDist; j++)
        {
          int startpos = ip[j];
          uint val = cur ^ arr[startpos];
          if (val >= dmask)
          {
            int _len = NBit(i - startpos);
            log2[j, _len]++;
            ip[j] = i;
          }
          dmask <<= 3;
        }
      }
      for (int j = 0; j < nDist; j++)
      {
        int startpos = ip[j];
        int _len = NBit(count - startpos);
        log2[j, _len]++;
      }

      StreamWriter f = new StreamWriter(OutPts + ".csv");
      f.NewLine = "\r\n";

      for (int j2 = 0; j2 < maxb; j2++)
      {
        string val = "";
        for (int j = 0; j < nDist; j++)
        {
          if (j != 0) val += ",";
          val += log2[j, j2];
        }
        f.WriteLine(val);
      }
      f.Close();


      List<BRef> runList = new List<BRef>();

      int mincount = 16;
      uint maxMask = (1 << 6);
      // A run starts where the code 16 places ahead lies in the same level-2 cell, which means
      // every code between does too because the list is sorted. It extends to the last matching
      // code, so each run holds at least 17 codes.
      for (int i = 0; i < count - mincount; )
      {
        uint cur = arr[i];
        if (((cur ^ arr[i + mincount]) < maxMask))
        {
          int next = i + mincount + 1;
          for (; next < count; next++)
            if ((cur ^ arr[next]) >= maxMask)
              break;

          BRef nref = new BRef();
          nref.ind = i;
          nref.len = next - i;

          int x, y, d;
          Unpack13_10_9(cur, out d, out x, out y);
          nref.kx = (short)(x >> 2);
          nref.ky = (short)(y >> 2);
          nref.kd = (short)(d >> 2);
          nref.active = 1;

          runList.Add(nref);

          i = next;
        }
        else
          i++;
      }

      runList.Sort();

      BRef[] runs = runList.ToArray();

      f = new StreamWriter(OutPts + "_pln.txt");

      int nout = 100;
      int maxDist = 3;


      // Each cluster grows from the longest active run. Candidates are the following runs at least
      // a quarter of its length, which the descending sort places right after it.
      for (int i = 0; i < runs.Length; i++)
      {
        int mCount = runList.Count;

        if (runs[i].active == 0) continue;

        int minlen = runs[i].len / 4;
        int last = i + 1;

        for (; last < mCount; last++)
          if (runs[last].len < minlen)
            break;

        List<int> cur = new List<int>();

        cur.Add(i);
        runs[i].active = 0;


        for (int j = 0; j < cur.Count; j++)
        {
          int k = cur[j];

          for (int u = i + 1; u < last; u++)
          {
            if (runs[u].active == 0)
              continue;

            // Neighbours are compared with the seed runs[i], not with k, so a cluster reaches only
            // maxDist from its seed.
            if (runs[u].Dist(ref runs[i]) > maxDist)
              continue;

            cur.Add(u);
            runs[u].active = 0;

          }

        }

        double dist = 0, azim = 0, polar = 0;
        int cnt = 0;
        foreach (int bi in cur)
        {
          int cur0 = runs[bi].ind;
          int end = runs[bi].len + cur0;
          for (; cur0 < end; cur0++)
          {
            int x, y, d;
            Unpack13_10_9(arr[cur0], out d, out x, out y);
            azim += x;
            polar += y;
            dist += d;
            cnt++;
          }

        }

        // Reverses the Add mapping: the mean kd gives the distance through exp(kd/1024)·dmin,
        // kx/NS·π gives the azimuth, and ky/NS·π gives the elevation plus π/2.
        dist = Math.Exp(dist / cnt / 1024) * dmin;
        azim = azim / cnt / NS * Math.PI;
        polar = polar / cnt / NS * Math.PI;

        // Because polar is the elevation plus π/2, -cos(polar) is the sine of the elevation and
        // sin(polar) its cosine.
        double Z = -Math.Cos(polar);
        double K = Math.Sin(polar);
        double X = K * Math.Cos(azim);
        double Y = K * Math.Sin(azim);
        f.WriteLine("{5} {0} {1} {2} {3:0} {4:0}", X, Y, Z, dist, cnt, i);

        // Each plane is saved as the point at its distance along the normal.
        fs.AddPoint(X * dist, Y * dist, Z * dist, 655360000);

        nout--;
        if (nout == 0) break;
      }
      f.Close();
    }

    /// <summary>
    /// Returns floor(log2 n) for n ≥ 1 and 0 otherwise; NBit(17) is 4.
    /// </summary>
    static int NBit(int n)
    {
      int j = 0;
      while (n > 1)
      {
        n >>= 1;
        j++;
      }
      return j;
    }

    static uint[] Mask13;
    static uint[] Mask10;
    static uint[] Mask9;


    /// <summary>
    /// Fills lookup tables that interleave coordinate bits. For i below 9, bit i of kx goes to bit
    /// 3i, of kd to 3i+1 and of ky to 3i+2; the tenth bit of kx goes to bit 27 and the top four
    /// bits of kd to bits 28–31.
    /// </summary>
    static void InitMasks()
    {
      Mask13 = new uint[8192];
      Mask10 = new uint[1024];
      Mask9 = new uint[512];
      uint msk = 1;
      for (int i = 1; i < 512; i <<= 1)
      {
        for (int j = 0; j < i; j++)
          Mask10[i + j] = Mask10[j] + msk;
        msk <<= 3;
      }

      for (int i = 0; i < 512; i++)
      {
        uint pos = Mask10[i];
        Mask9[i] = pos << 2;
        Mask10[i + 512] = pos + (1 << 27);
        for (uint j = 0; j < 16; j++)
          Mask13[i + (j << 9)] = (pos << 1) + (j << 28);
      }
    }

    static uint Pack13_10_9(int kd, int kx, int ky)
    {
      if (Mask13 == null)
        InitMasks();

      // Sorting these codes orders first by the high bits of kd, then by the interleaved bits from
      // the top down.
      return Mask13[kd] | Mask10[kx] | Mask9[ky];
    }

    static void Unpack13_10_9(uint code, out int kd, out int kx, out int ky)
    {
      kd = kx = ky = 0;
      int mul = 1;
      for (int i = 0; i < 9; i++)
      {
        if ((code & 1) != 0)
          kx += mul;
        if ((code & 2) != 0)
          kd += mul;
        if ((code & 4) != 0)
          ky += mul;
        mul <<= 1;
        code >>= 3;
      }
      if ((code & 1) != 0)
        kx += mul;
      // After nine triplets, the remaining code holds kx's bit 9 at bit 0 and kd's top four bits
      // above it, each worth 512.
      kd += (int)(code >> 1) * mul;

    }

    static void GetAvg(List<uint> arr, int from, int to, out double ax, out double ay, out double ad)
    {
      ax = ay = ad = 0;
      for (int j = from; j < to; j++)
      {
        int z, x, y;
        Unpack13_10_9(arr[j], out z, out x, out y);
        ax += x;
        ay += y;
        ad += z;
      }
      int cnt = to - from;
      ax /= cnt;
      ay /= cnt;
      ad /= cnt;
    }


  }


  public class MFNormalCloud
  {

    public static void MakeCloud(RSPadM RSP, IRayDeflector _defl, string OutPts)
    {
      PTBFileSave ptb = new PTBFileSave(OutPts, 100);
      string baseName = IO.GetFullNameWithoutExtension(OutPts);
      {
        MemI BD = (MemI)RSP.GetBedArray("D");
        MemS BA = (MemS)RSP.GetBedArray("A");

        GridRect gr = RSP.Grid;


        const int DS = 512;
        const double DMin = 100000;
        BlockList blist = new BlockList(DS, DMin);

        // Histogram of normal directions, with 2·DS azimuth columns by DS elevation rows.
        int[,] dirHist = new int[DS * 2, DS];

        Bitmap nmap = new Bitmap(BD.NX, BD.NY, PixelFormat.Format24bppRgb);

        for (int x = 1; x < BD.NX - 1; x++)
          for (int y = 1; y < BD.NY - 1; y++)
          {
            int Z0 = BD[x, y];
            if (Z0 == 0)
              continue;

            int Z1 = BD[x + 1, y];
            int Z3 = BD[x - 1, y];
            int Z2 = BD[x, y + 1];
            int Z4 = BD[x, y - 1];
            int dlmul = 2;
            int dtmul = 2;
            // A missing neighbour is replaced by the centre and lowers the matching divisor. An
            // interior pixel needs at least one neighbour on each axis.
            if (Z1 == 0)
            {
              Z1 = Z0;
              dlmul--;
            }
            if (Z3 == 0)
            {
              Z3 = Z0;
              dlmul--;
            }
            if (Z2 == 0)
            {
              Z2 = Z0;
              dtmul--;
            }
            if (Z4 == 0)
            {
              Z4 = Z0;
              dtmul--;
            }
            if (dlmul == 0 || dtmul == 0)
              continue;
            double cx = gr.XGrid.IToD(x);
            double cy = gr.YGrid.IToD(y) - 1.5707963267948966;

            
            double cd = Z0;
            VD3 p = new VD3(cx, cy, cd);
            VD3 ans = new VD3();
            _defl.FromProj(ref p, ref ans);


            // The slopes are distance changes per pixel divided by the pixel's metric width and
            // height at distance Z0; the width shrinks with cos(cy).
            double lx = (double)(Z1 - Z3) / dlmul;
            double ly = (double)(Z2 - Z4) / dtmul;
            double pixly = Z0 * Math.Cos(cy) * gr.DX;
            double pixdy = Z0 * gr.DY;
            lx /= pixly;
            ly /= pixdy;


            double len = MyMath.pyth(1, lx, ly);

            if (len > 3)
              continue;

            // ortLeft is a unit horizontal vector perpendicular to the point's direction. The
            // normal is the scaled direction tilted against both slopes and divided by len; pixels
            // with a len above 3 were skipped.
            VD3 ortX = new VD3(ans.X / cd, ans.Y / cd, ans.Z / cd);
            double r01 = MyMath.pyth(ans.Y, ans.X);
            VD3 ortLeft = new VD3(ans.Y / r01, -ans.X / r01, 0);
            VD3 ortUp = new VD3(-ans.X * ans.Z / cd / r01, -ans.Y * ans.Z / cd / r01, r01 / cd);
            double n0 = (ortX.X - ortLeft.X * lx - ortUp.X * ly) / len;
            double n1 = (ortX.Y - ortLeft.Y * lx - ortUp.Y * ly) / len;
            double n2 = (ortX.Z - ortLeft.Z * lx - ortUp.Z * ly) / len;

            // cx2 is the azimuth as a fraction of a turn, wrapped into [0,1). dd2, the normal's
            // dot product with the point, serves as the plane's distance.
            double cx2 = Math.Atan2(n1, n0) / 2 / Math.PI;
            double cy2 = Math.Atan2(n2, MyMath.pyth(n1, n0)) / Math.PI + 0.5;

            while (cx2 < 0) cx2++;

            double dd2 = (n0 * ans.X + n1 * ans.Y + n2 * ans.Z);
            int block_x = (int)(cx2 * 2 * DS);
            int block_y = (int)(cy2 * DS);
            if (block_y >= DS)
              block_y = DS - 1;
            

            dirHist[block_x, block_y]++;

            nmap.SetPixel(x, (BD.NY - 1 - y), Norm2Color(n0, n1, n2));
            blist.Add(dd2, cx2, cy2);


          }
        nmap.Save(baseName + "_nmap.bmp", ImageFormat.Bmp);
        nmap.Dispose();

        using(Bitmap hbmp = new Bitmap(DS * 2,DS, PixelFormat.Format24bppRgb))
        {
          for (int x = 0; x < DS * 2; x++)
            for (int y = 0; y < DS; y++)
            {
              double val = dirHist[x, y];
              // Counts are compressed to saturate near 255, so a count of 16 gives 127.
              val = 255.0 * val / (val + 16);
              int valx = Math.Min((int)val, 255);
              hbmp.SetPixel(x, y, Color.FromArgb(valx, valx, valx));
            }
          hbmp.Save(baseName + ".bmp", ImageFormat.Bmp);

        }

        blist.Process(OutPts, ptb);

      }
      ptb.Close();
    }

    static Color Norm2Color(double _nx, double _ny, double _nz)
    {
      // Each component in [-1,1] maps to 0..254 per channel, and values outside that range are
      // clamped.
      _nx = (_nx + 1) * 127;
      _ny = (_ny + 1) * 127;
      _nz = (_nz + 1) * 127;
      int nx = Math.Min(255, Math.Max(0, (int)_nx));
      int ny = Math.Min(255, Math.Max(0, (int)_ny));
      int nz = Math.Min(255, Math.Max(0, (int)_nz));
      return Color.FromArgb(nx,ny,nz);
    }

  }

}
