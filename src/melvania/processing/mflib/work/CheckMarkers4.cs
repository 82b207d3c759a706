/*
 * Searches a grid of resolved scan points for roughly circular markers that return higher
 * amplitude than their surroundings. For each amplitude threshold taken from an amplitude
 * histogram, points above the threshold are masked and split into areas. Each area gets a bounding
 * window, a plane fitted to its 3D points, and a circle fitted on that plane to the points where
 * amplitude crosses the threshold at the area's edge. Circles within the radius and quality limits
 * become MarkerAA entries, and overlapping candidates are then reduced to the better one. The
 * helpers share state through fields, so SetArea, FindBestPlane, FindCircle and RestoreCenter must
 * run in that order for each area.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using melvania.processing.mflib.common;
using norlania.lib.math.geom;
using norlania.lib.math;
using bs.CorrLib;
using melvania.lib.Gen;

namespace melvania.processing.mflib.work
{
  public class CheckMarkers4
  {
    // поскольку все разыскиваемые маркеры примерно круглые, мы разыскиваем их здестно -> алгоритм упрощается
    private melvania.lib.Interfaces.IRayDeflector corr;
    /// <summary>
    /// Scan grid indexed [line][point], with NX lines of NY points; every grid loop below relies on
    /// these bounds.
    /// </summary>
    private MFResolvedPoint[][] arr;
    private double RMax = 150000;
    private double RMin = 10000;
    private int NX;
    private int NY;
    // границы окна для плоскости
    private int xmin;
    private int xmax;
    private int ymin;
    private int ymax;
    // центр сферы
    private int ap0;
    private int am0;

    private BitMask Mask;
    /// <summary>
    /// Holds n with n·p = 1 for points p on the plane, so the plane's point nearest the origin is
    /// n/|n|² and its distance from the origin is 1/|n|.
    /// </summary>
    private double[] Plane; // нормальное представление найденной плоскости, с учетом только выбранных точек
    private double VPl; // его длина
    private double alim;
    private VD3 Ctr; // центр маркера
    private VD3 SphCtr;
    private VD3 Norm;
    private double R; // радиус маркера
    private double Quality; // ошибка сигнала
    private double QualLim;
    private double pl_sigma;
    private double m_avgamp;

    /// <summary>
    /// RMax, RMin and CircQLim from the marker options replace the field defaults.
    /// </summary>
    internal CheckMarkers4(List<MFResolvedPoint[]> a, int _nline, int _npts, melvania.lib.Interfaces.IRayDeflector _corr, MFMarkerInfo _info)
    {
      NX = _nline;
      NY = _npts;
      arr = a.ToArray();
      corr = _corr;
      RMax = _info.Opt.RMax;
      RMin = _info.Opt.RMin;
      QualLim = _info.Opt.CircQLim;
    }
    internal MarkerAA[] FindBestMarkers()
    {
      ArrayList mlist = new ArrayList();
      int j; // счетчик обходит все участки
      int n;
      int i0 = NX / 2, k0 = NY / 2; // начальная позиция
      // The central sample's scanner-space direction is the reference for the acceptance test
      // below.
      VD3 pc0 = corr.GetPointByFS(arr[i0][k0].AX, arr[i0][k0].AY, arr[i0][k0].Dist);
      VD3 p0 = pc0.Normalize(); // координаты в системе координат сканера

      LogWin.Default.Log.WriteLine("*** FindCircular: ax={0:F3}, ay={1:F3}, NX={2}, NY={3}", arr[i0][k0].AX / 745654.0444444445, arr[i0][k0].AY / 745654.0444444445, NX, NY);

      // первый этап -- разобьем на участки сигналов с амплитудами alim
      int m, alim;
      int[] allims = FindALimits();
      for (m = 0; m < allims.Length; m++)
      {
        alim = allims[m];
        this.alim = alim;
        // A new mask set is built at each threshold, so one physical marker can be found at
        // several thresholds; ImproveList removes such repeats.
        BitMask[] bitar = FindAreas();
        n = bitar.Length;
        LogWin.Default.Log.WriteLine("alim={0}, nar={1}", alim >> 16, n);
        for (j = 0; j < n; j++)
        {
          if (!SetArea(bitar[j])) // если выбранный участок выходит за рамки
            continue; // проба следующего
          // теперь берем все точки с их амплитудами
          FindBestPlane();
          if (FindCircle())
          {
            RestoreCenter ();
            LogWin.Default.Log.WriteLine("Quality={0:F4}", Quality);
            // расстояние до сферы
            double d0 = MyMath.pyth(Ctr.X, Ctr.Y, Ctr.Z);
            // теоретическое расположение маркера
            VD3 pc = p0 * d0;
            // fk is the squared offset of the fitted centre from the point at the same range along
            // the central direction, in units of R². For example, an offset of 3R gives fk = 9,
            // which divides the quality limit by 9 and multiplies the stored qual by 9. fk never
            // drops below 1, and R = 0 skips the division.
            double fk;
            if (R == 0)
              fk = 1;
            else
              fk = Math.Max(1, pc.Dist2(Ctr) / (R * R));
            if (Quality < Math.Min(1, QualLim/fk)) // если присутствует
            {
              MarkerAA ma = new MarkerAA();
              ma.IColor = unchecked ((int)0xffff0000);
              ma.Point3D = Ctr;
              ma.PointSph = SphCtr;
              ma.Norm = Norm;
              ma.qual = Quality*fk;
              ma.Type = MarkerType.Circular;
              ma.p1 = R;
              ma.AvgAmp = m_avgamp;
              mlist.Add(ma);
            }
          }
        }
      }
      // переопределим качество для совместных подсчетов качества
      ImproveList(mlist);
      return (MarkerAA[])(mlist.ToArray(typeof(MarkerAA)));
    }
    /// <summary>
    /// Drops each marker whose centre is closer to another marker than the smaller of their p1
    /// radii, when its qual is not better. After a removal j steps back so the shifted entry is
    /// checked. With equal qual the earlier entry goes, because the later one is then compared only
    /// with what remains.
    /// </summary>
    private void ImproveList(ArrayList mlist)
    {
      int j, k, n;
      n = mlist.Count;
      for (j = 0; j < n; j++)
      {
        bool drop = false;
        MarkerAA mj = (MarkerAA)mlist[j];
        for (k = 0; k < n; k++)
        {
          if (j == k)
            continue;
          MarkerAA mk = (MarkerAA)mlist[k];
          if (mj.qual >= mk.qual)
            if (mj.Point3D.Dist2(mk.Point3D) < MyMath.sqr (Math.Min (mj.p1, mk.p1)))
            {
              drop = true;
              break;
            }
        }
        if (drop)
        {
          mlist.RemoveAt(j);
          j--;
          n--;
        }
      }

    }
    /// <summary>
    /// Builds a 4096-bin histogram of positive amplitudes (bin = amp &gt;&gt; 19) and derives the
    /// threshold list from it.
    /// </summary>
    private int[] FindALimits()
    {
      // разобьем амплитуды на сегменты
      const int n_amp_el = 4096;
      int[] hist = new int[n_amp_el];
      int nk = 0;
      for (int i = 0; i < NX; i++)
        for (int j = 0; j < NY; j++)
        {
          if (arr[i][j].PointSet())
          {
            int amp = arr[i][j].Amp;
            if (amp > 0)
            {
              hist[amp >> 19]++;
              nk++;
            }
          }
        }
      LogWin.Default.Log.WriteLine("nk={0}", nk);
      // ищем максимум в начале спектра, до 1/256 всего набора
      int nk0 = 0;
      int nx0 = 0;
      int hmax = 0;
      int imax = 0;
      // Scans bins from zero until they hold 1/256 of all points, remembering the fullest bin in
      // that range.
      while (nx0 < (nk >> 8))
      {
        if (hist[nk0] > hmax)
        {
          hmax = hist[nk0];
          imax = nk0;
        }
        nx0 += hist[nk0]; // суммарная доля сигналов с данным значением
        nk0++;
      }
      // Next, nk0 advances while each bin exceeds the value kept from the previous step; the bin
      // where it stops is taken as the background level.
      LogWin.Default.Log.WriteLine("nk0={0}, u0={1}, imax={2}", nx0, nk0, imax);

      // теперь ищем первый локальный минимум после максимума
      while (hist[nk0] > hmax)
      {
        hmax = hist[nk0];
        nk0++;
      }
      // nk0 это как бы ноль, где реально превалирует фон и больших маркеров нет
      LogWin.Default.Log.WriteLine("u0={0}", nk0);

      // теперь определяем средние числа, включающие n.5 * nk0
      ArrayList list = new ArrayList();
      nx0 = 0;
      // Sums the window of bins [nk0, 3·nk0/2); the loop below slides this window upward and keeps
      // the same 1.5 ratio.
      int kk1 = 3 * nk0 / 2;
      for (int kk = nk0; kk < kk1 && kk < n_amp_el; kk++)
        nx0 += hist[kk];

      hmax = nx0;
      imax = nk0;
      int nn = kk1;
      // imax keeps the start of the least-populated window seen so far. Once the window start
      // passes 1.5·imax, that minimum is recorded and the search restarts, so recorded thresholds
      // are at least a factor 1.5 apart.
      while (nn < n_amp_el)
      {
        nx0 -= hist[nk0++];
        while (nn < 3 * nk0 / 2)
          nx0 += hist[nn++];
        if (nk0 > 3 * imax / 2)
        {
          // imax*5 << 17 equals 1.25·(imax << 19), a quarter above the minimum bin's lower
          // amplitude; e.g. imax = 40 gives 50 << 19.
          list.Add(imax * 5 << 17);
          hmax = nx0;
          imax = nk0;
        }
        if (nx0 < hmax)
        {
          hmax = nx0;
          imax = nk0;
        }
      }
      // добавим последний
      list.Add(imax * 5 << 17);

      return (int[])list.ToArray(typeof(int));
    }
    // восстановление центра сферы
    void RestoreCenter()
    {
      // Converts the fitted centre Ctr to range and angles, then back into scanner angles with
      // BackCalc. If neither branch succeeds, SphCtr keeps its earlier value.
      double r, phi, tht;
      // рассчитанный центр сферы
      MyMath.ToSphere(Ctr.X, Ctr.Y, Ctr.Z, out r, out tht, out phi);
      // обратные расчеты
      double ar0, aphi, atht;
      double ar1, bphi, btht;
      // Both back-calculation branches are tried; the one whose result lies nearest to the last
      // masked sample's angles is used. ap0 is passed to RFraction with a full turn as period so
      // the angle is compared across the wrap.
      bool fa = corr.BackCalc(true, tht, phi, r, out ar0, out aphi, out atht);
      bool fb = corr.BackCalc(false, tht, phi, r, out ar1, out bphi, out btht);
      if (fa) ar0 = MyMath.RFraction(ar0, ap0, SphericalAngle.UnitsPerTurn);
      if (fb) ar1 = MyMath.RFraction(ar1, ap0, SphericalAngle.UnitsPerTurn);
      if (fa || fb)
      {
        double da = fa ? MyMath.sqr(ap0 - MyMath.IRound(ar0)) + MyMath.sqr(am0 - MyMath.IRound(aphi)) : double.MaxValue;
        double db = fb ? MyMath.sqr(ap0 - MyMath.IRound(ar1)) + MyMath.sqr(am0 - MyMath.IRound(bphi)) : double.MaxValue;
        if (da < db)
          SphCtr = new VD3(ar0, aphi, atht);
        else
          SphCtr = new VD3(ar1, bphi, btht);
      }
    }

    // подбор параметров круга по граничным точкам области
    bool FindCircle()
    {
      // базис в плоскости маркера
      double[] a = new double[3];
      double[] b = new double[3];
      int i, j, k, l, h;
      double r;

      // smallind picks Plane's smallest-magnitude component, and a is built from the other two, so
      // a·Plane = 0 and a cannot vanish for a nonzero normal. b = Plane × a completes an in-plane
      // basis, and both vectors are then normalised.
      int smallind = 0;
      if (Math.Abs(Plane[0]) > Math.Abs(Plane[1]))
        smallind = 1;
      if (Math.Abs(Plane[smallind]) > Math.Abs(Plane[2]))
        smallind = 2;
      a[smallind] = 0;
      a[(smallind + 1) % 3] = Plane[(smallind + 2) % 3];
      a[(smallind + 2) % 3] = -Plane[(smallind + 1) % 3];
      for (i = 0; i < 3; i++)
        b[i] = Plane[(i + 1) % 3] * a[(i + 2) % 3] - Plane[(i + 2) % 3] * a[(i + 1) % 3];
      r = MyMath.pyth(a[0], a[1], a[2]);
      for (i = 0; i < 3; i++)
        a[i] /= r;
      r = MyMath.pyth(b[0], b[1], b[2]);
      for (i = 0; i < 3; i++)
        b[i] /= r;
      // перебор точек совершается следующим образом: в сечении вдоль линии вычисляем положение линии
      int[,] xar = new int[(xmax - xmin + ymax - ymin + 2) * 2, 4];
      k = 0;

      for (j = xmin; j <= xmax; j++)
      {
        h = -1;
        for (l = ymin; l <= ymax; l++)
        {
          // h tracks the last set point outside the mask; reaching a masked point records a pair
          // only if an outside point came before it.
          if (arr[j][l].PointSet() && !Mask[j, l])
            h = l;
          else if (arr[j][l].PointSet())
          {
            if (h > 0)
            {
              xar[k, 0] = j;
              xar[k, 1] = h;
              xar[k, 2] = j;
              xar[k, 3] = l;
              k++;
            }
            break;
          }
        }
        h = -1;
        for (l = ymax; l >= ymin; l--)
        {
          if (arr[j][l].PointSet() && !Mask[j, l])
            h = l;
          else if (arr[j][l].PointSet())
          {
            if (h > 0)
            {
              xar[k, 0] = j;
              xar[k, 1] = h;
              xar[k, 2] = j;
              xar[k, 3] = l;
              k++;
            }
            break;
          }
        }
      }
      for (j = ymin; j <= ymax; j++)
      {
        h = -1;
        for (l = xmin; l <= xmax; l++)
        {
          if (arr[l][j].PointSet() && !Mask[l, j])
            h = l;
          else if (arr[l][j].PointSet())
          {
            if (h > 0)
            {
              xar[k, 0] = h;
              xar[k, 1] = j;
              xar[k, 2] = l;
              xar[k, 3] = j;
              k++;
            }
            break;
          }
        }
        h = -1;
        for (l = xmax; l >= xmin; l--)
        {
          if (arr[l][j].PointSet() && !Mask[l, j])
            h = l;
          else if (arr[l][j].PointSet())
          {
            if (h > 0)
            {
              xar[k, 0] = h;
              xar[k, 1] = j;
              xar[k, 2] = l;
              xar[k, 3] = j;
              k++;
            }
            break;
          }
        }
      }

      // Fewer than 20 boundary pairs are too few to fit a circle.
      if (k < 20)
        return false;

      // строим точки-пучки
      VD3[] lp = new VD3[k];

      for (i = 0; i < k; i++)
      {
        int kx0 = xar[i, 0], ky0 = xar[i, 1], kx1 = xar[i, 2], ky1 = xar[i, 3];
        double a0 = arr[kx0][ky0].Amp, a1 = arr[kx1][ky1].Amp;
        double r2 = (kx1 - kx0) * (kx1 - kx0) + (ky1 - ky0) * (ky1 - ky0);
        // fp places the crossing of alim between the outside and inside amplitudes; e.g. a0 = 60,
        // a1 = 160, alim = 100 gives fp = 0.4. Clamping keeps the point on the segment.
        double fp = (alim - a0) / (a1 - a0);
        fp = Math.Min(1.0, Math.Max(0, fp));
        VD3 p1 = corr.GetPointByFS(arr[kx1][ky1].AX, arr[kx1][ky1].AY, arr[kx1][ky1].Dist);
        VD3 p0 = corr.GetPointByFS(arr[kx0][ky0].AX, arr[kx0][ky0].AY, arr[kx0][ky0].Dist);
        r = p0.X * (1 - fp) + p1.X * fp;
        double yy = p0.Y * (1 - fp) + p1.Y * fp;
        double zz = p0.Z * (1 - fp) + p1.Z * fp;
        // Dividing by q0 = Plane·p moves the interpolated point along its ray onto the plane
        // Plane·x = 1. Its dot products with a and b are in-plane coordinates measured from the
        // plane's point nearest the origin, because a and b are perpendicular to Plane.
        double q0 = r * Plane[0] + yy * Plane[1] + zz * Plane[2];
        double x0 = (r * a[0] + yy * a[1] + zz * a[2]) / q0;
        double y0 = (r * b[0] + yy * b[1] + zz * b[2]) / q0;
        lp[i] = new VD3(x0, y0, MyMath.sqr(a1 - a0) / r2);
      }

      double[] pt = new double[4];
      pt[0] = 1;

      double[] pr = new double[3];
      double asv = 0;

      // The circle x² + y² = c0 + 2x·cx + 2y·cy is linear in (c0, cx, cy) and solved by least
      // squares into pr, with R² = c0 + cx² + cy². Passes after the first skip points whose
      // residual exceeds asv, three times the previous pass's RMS residual (summed over kept
      // points but divided by all k).
      for (l = 0; l < 3; l++) // подгонка круга, на следующих проходах отбрасываем точки с большой невязкой
      {
        SQMatr sqr1 = new SQMatr(3);
        for (h = 0; h < k; h++)
        {
          pt[1] = 2 * lp[h].X;
          pt[2] = 2 * lp[h].Y;
          pt[3] = lp[h].X * lp[h].X + lp[h].Y * lp[h].Y;
          if (l > 0)
          {
            double vz = pr[0] + pt[1] * pr[1] + pt[2] * pr[2] - pt[3];
if (Math.Abs(vz) > asv)
  continue;
          }
          sqr1.AddLine(pt, 1);
        }
        sqr1.GetBest(pr);

        // оценим разброс по оставшимся точкам
        double sig2 = 0;
        for (h = 0; h < k; h++)
        {
          double vx = pr[0] + 2 * lp[h].X * pr[1] + 2 * lp[h].Y * pr[2] - (lp[h].X * lp[h].X + lp[h].Y * lp[h].Y);
          if (l > 0 && Math.Abs(vx) > asv)
            continue;
          sig2 += vx * vx;
        }
        asv = 3 * Math.Sqrt (sig2 / k);
      }
      // The centre is the plane's nearest point Plane/|Plane|² shifted by (cx, cy) along a and b,
      // in the same 3D frame as GetPointByFS.
      R = Math.Sqrt(pr[0] + pr[1] * pr[1] + pr[2] * pr[2]);

      // координаты от полученной поправки на центр окружности
      Ctr = new VD3(Plane[0] / VPl / VPl + pr[1] * a[0] + pr[2] * b[0],
                    Plane[1] / VPl / VPl + pr[1] * a[1] + pr[2] * b[1],
                    Plane[2] / VPl / VPl + pr[1] * a[2] + pr[2] * b[2]);

      // определим точность круга, вычисленную от точности плоскости
      Quality = MyMath.pyth(pl_sigma, asv / 2 / (2*R)) / R;

      // Quality combines the plane spread with the radius spread relative to R. The radius spread
      // is asv/2 divided by 2R, since a radius change δ changes x² + y² by about 2R·δ. Quality is
      // set whether or not the radius lies strictly between RMin and RMax.
      if (R > RMin && R < RMax)
        return true;
      return false;
    }
    //------------------------
    // подбор ошибки по плоскости
    void FindBestPlane()
    {
      // Fits hd so that hd·p = 1 for the masked 3D points, in three passes. The first pass uses
      // all points; later passes skip points whose |hd·p − 1| exceeds sig, twice the RMS residual
      // of the previous pass.
      double[] m = new double[4];
      // строим моменты
      double[] hd = new double[3];
      int i, j, k, l;
      double sig = 1; // начальная ошибка аппроксимации
      int ni;
      for (i = 0; i < 3; i++)
      {
        SQMatr sq = new SQMatr(3);
        for (j = xmin; j <= xmax; j++)
          for (k = ymin; k <= ymax; k++)
          {
            if (!Mask[j, k] || !arr[j][k].PointSet())
              continue;
            VD3 p = corr.GetPointByFS(arr[j][k].AX, arr[j][k].AY, arr[j][k].Dist);
            if (i > 0)
            {
              double wr = p.X * hd[0] + p.Y * hd[1] + p.Z * hd[2] - 1;
              if (Math.Abs(wr) > sig)
                continue;
            }
            m[0] = p.X;
            m[1] = p.Y;
            m[2] = p.Z;
            m[3] = 1;
            sq.AddLine(m, 1);
          }
        sq.GetBest(hd);
        double sig1 = 0;
        ni = 0;

        for (l = xmin; l <= xmax; l++)
          for (k = ymin; k <= ymax; k++)
          {
            if (!Mask[l, k] || !arr[l][k].PointSet())
              continue;
            VD3 ps = corr.GetPointByFS(arr[l][k].AX, arr[l][k].AY, arr[l][k].Dist);
            double ss = ps.X * hd[0] + ps.Y * hd[1] + ps.Z * hd[2] - 1;
            if (i > 0 && Math.Abs(ss) > sig)
              continue;
            sig1 += ss * ss;
            ni++;
          }
        sig = 2 * Math.Sqrt(sig1 / ni);
      }

      Plane = hd;
      // Norm points opposite hd, from the plane toward the origin. pl_sigma divides the RMS
      // residual by |hd|, because |hd·p − 1|/|hd| is a point's distance to the plane.
      Norm = new VD3(-hd[0], -hd[1], -hd[2]).Normalize();
      VPl = MyMath.pyth(hd[0], hd[1], hd[2]);
      pl_sigma = sig / 2 / VPl;
    }
    //-------------------------
    BitMask[] FindAreas()
    {
      // Marks every set point whose amplitude exceeds the current alim; SplitArea divides that
      // mask into the returned areas.
      BitMask bm = new BitMask(NX, NY);
      for (int i = 0; i < NX; i++)
        for (int j = 0; j < NY; j++)
          if (arr[i][j].PointSet() && arr[i][j].Amp > alim)
            bm.SetBit(i, j);
      return bm.SplitArea();
    }
    //------------------------
    // установка прямогульника области и сбор параметров
    bool SetArea(BitMask b)
    {
      // Mask is kept for FindBestPlane and FindCircle, which read it over the window set here.
      Mask = b;

      xmin = NX - 1;
      ymin = NY - 1;
      xmax = 0;
      ymax = 0;
      int npt = 0; double asum = 0;
      for (int i = 0; i < NX; i++)
        for (int j = 0; j < NY; j++)
        {
          if (!b[i, j]) continue;
          am0 = arr[i][j].AX;
          ap0 = arr[i][j].AY;
          asum += arr[i][j].Amp;
          xmin = Math.Min(xmin, i);
          xmax = Math.Max(xmax, i);
          ymin = Math.Min(ymin, j);
          ymax = Math.Max(ymax, j);
          npt++;
        }
      // Areas spanning fewer than 8 cells in either direction, or holding fewer than 50 points,
      // are rejected.
      if ((xmax - xmin) < 8 || (ymax - ymin) < 8 || npt < 50)
        return false;
      // The window grows by one cell on each side where the grid allows, so FindCircle can see
      // unmasked points just outside the area.
      if (xmax < NX - 1) xmax++;
      if (xmin > 0) xmin--;
      if (ymax < NY - 1) ymax++;
      if (ymin > 0) ymin--;
      m_avgamp = asum / npt;
      return true;
    }
  }
}
