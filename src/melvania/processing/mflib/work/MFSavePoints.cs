/*
 * Saves a thinned stream of resolved scan points to a PTB file as 3D points with amplitude, and
 * provides an amplitude histogram with a quantile query. SetParam must run before the first
 * Process call, which creates the file lazily; DoClose closes the file once and hands it to the
 * result container.
 */
using System;
using melvania.processing.mflib.common;
using BsStructScanApi;
using norlania.lib.math.io;
using System.IO;
using norlania.lib.math;
using norlania.lib.math.geom;
using bs.CorrLib;
using melvania.lib.Interfaces;
using melvania.lib.Gen;

namespace melvania.processing.mflib.work
{
  public class MFSavePoints : MFCollectResolvedPoints
  {
    string m_fn;
    PTBFileSave m_fs;
    RayInfoEx m_corr;
    double m_step;
    double m_ctr;
    int m_hsprs;
    int m_hctr;
    uint m_lastAX;
    bool m_badline;
    ProjectFiltersParameters m_fparm;
    MFSavePointCloudPack m_pcparm;
    bool m_IsClosing;
    melvania.processing.mflib.common.IResultContainer m_proc;

    #region constructors and destructors
    public MFSavePoints(string _fn, RayInfoEx _corr)
    {
      m_fn = _fn; 
      m_corr = _corr;
      m_IsClosing = false;
    }
    ~MFSavePoints()
    {
    }
    #endregion
    #region public methods
    //----------  Функции ----------------
    public override void Abort()
    {
     if (m_fs != null)
     {
       m_fs.Close();
       File.Delete(m_fn);
       m_fs = null;
     }
    }
    public void SetParam(ProjectFiltersParameters filtParm, MFSavePointCloudPack pcParm, double p)
    {
      m_fparm = filtParm;
      m_pcparm = pcParm;
      // Keeps one line in m_hsprs and, within kept lines, one point per m_hsprs. For example, p =
      // 0.04 gives m_hsprs = 5 and m_step = 0.2, keeping about 4% of points.
      m_hsprs = (int)(Math.Sqrt(1/p) + 0.5);
      m_hctr = m_hsprs / 2 + 1;
      m_step = p * m_hsprs;
      m_ctr = m_step / 2;
    }
    public void SetProc(melvania.processing.mflib.common.IResultContainer proc)
    {
      m_proc = proc;
    }
    public override void Process(MFResolvedPtsLine pts)
    {
      if (IsComplete)
        return;
      if (m_fs == null)
        m_fs = new PTBFileSave(m_fn, m_pcparm.PTBRes);
      MFResolvedPoint[] pp = pts.Points;
      int lp = pts.LPts;
      IRayDeflector corr = m_corr.Deflector;
      for (int i = 0; i < lp; i++)
      {
        int flag = pp[i].Flag;
        if (((flag & 1) == 0) || ((flag & 4) != 0))
          continue;

        //выбор точки согласно прореживанию
        uint ax = (uint)pp[i].AX;
        // A drop in AX starts a new line; m_hctr counts lines down, and only the line where it
        // reaches zero is kept.
        if (ax < m_lastAX)
        {
          m_badline = true;
          if (--m_hctr == 0)
          {
            m_hctr = m_hsprs;
            m_badline = false;
          }
        }
        m_lastAX = ax;
        if (m_badline)
          continue;
        // m_ctr accumulates m_step and emits a point each time it reaches 1; it carries over
        // between lines.
        m_ctr += m_step;
        if (m_ctr < 1)
          continue;
        m_ctr -= 1;

        int r = pp[i].Dist;
        int a = pp[i].Amp;

        VD3 pt = corr.GetPointByFS(pp[i].AX, pp[i].AY, r);

        m_fs.AddPoint(pt.X, pt.Y, pt.Z, a);
      }
    }
    public override void DoClose()
    {
      if (!m_IsClosing)
      {
        LogWin.Default.Log.WriteLine("MFSavePoints - closing");
        m_IsClosing = true;
        if (m_fs != null)
          m_fs.Close();
        if (m_proc != null)
          m_proc.EndProcess(m_fs);
        m_fs = null;
      }
    }
    #endregion
  }

  public class AmpHist
  {
    private int AmpMax;
    private int[] hist;
    private int npts;
    public AmpHist(int _AmpMax)
    {
      AmpMax = _AmpMax;
      hist = new int[AmpMax+1];
    }
    public void AddPoint(int a)
    {
      if (a > AmpMax)
        a = AmpMax;
      if (a >= 0)
      { 
       hist[a]++;
       npts++;
      }
    }
    /// <summary>
    /// Counts from the top, so per = 0 returns the highest amplitude seen. For example, amplitudes
    /// 10, 20, 30 with per = 0.5 give n = 1 and return 20; an empty histogram returns AmpMax/2.
    /// </summary>
    public int GetQuantile(double per)
    {
      if (npts == 0)
        return AmpMax / 2;
      int n = MyMath.IRound(per * (npts - 1));
      for (int i = AmpMax; i >= 0; i--)
      {
        n -= hist[i];
        if (n < 0)
          return i;
      }
      return 0;
    }
  }
}
