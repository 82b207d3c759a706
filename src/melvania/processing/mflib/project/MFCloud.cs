/*
 * Builds the processing chains that save a subscene's points to a cloud file, with one chain per
 * angular area of the subscene. Formats starting with "btx" go to a gridded writer: each area adds
 * a part sized from its bounds and the sparse steps, and the writer is created only after all
 * parts are added. Any other format shares one point saver among the per-area combiners, and its
 * sampling fraction is capped by an estimated point count.
 */
using System;
using System.Collections;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using bs.CorrLib;
using melvania.lib.Interfaces;
using melvania.lib.Gen;
using norlania.lib.math;
using norlania.lib.math.geom;
using norlania.lib.math.io;
using LogW = melvania.lib.Gen.LogWin;

using melvania.processing.mflib.common;
using melvania.processing.mflib.readc3d;
using melvania.processing.mflib.work;

namespace melvania.processing.mflib.project
{
  public class MFCloud
  {
    internal static void AddChain( ArrayList _heads, MFSubscene _parent, melvania.processing.mflib.common.MFSavePointCloudPack _parm )
    {
      // The pack is passed again as the result container, so results go back to the object that
      // holds the parameters.
      AddChain( _heads, _parent, _parm, _parm );
    }
    internal static void AddChain( ArrayList _heads, MFSubscene _parent, melvania.processing.mflib.common.MFSavePointCloudPack _parm, IResultContainer _res )
    {
      if (_parm.Fmt.StartsWith("btx"))
      {
        AddChainBtx(_heads, _parent, _parm, _res);
        return;
      }

      double estim = _parent.EstimateNPoints();
      // maxc is the largest fraction that keeps the saved count within PTBMaxNPoints. With a limit
      // of 10,000,000 and an estimate of 50,000,000 it is 0.2, so a requested 0.5 is cut to 0.2
      // and logged as 20.00%.
      double maxc = ( _parm.PTBMaxNPoints / estim );
      double d_percent = _parm.PTBPercent;
      if (d_percent > maxc)
      {
        d_percent = maxc;
        LogW.Default.LogEx.WriteLine("*** Make cloud: Density reduced to {0:F2}%", d_percent * 100);
      }

      MFSavePoints ptb = new MFSavePoints(_parm.Name, _parent.Parent.Parent.Conf);
      ptb.SetParam(_parent.Parm.Filters, _parm, d_percent);
      ptb.SetProc(_res);

      LogW.Default.LogEx.WriteLine("Save PointCloud: type={0}, fname={1}, percent={2:F2}", _parm.Fmt, _parm.Name, d_percent);
      // Every area gets its own combiner, but all of them feed the single saver ptb.
      for (int ai = 0; ai < _parent.NAreas; ai++)
      {
        MFCombinePoints procBeam = new MFCombinePoints(ptb);
        _parent.AddChain(ai, procBeam, _heads);
      }
    }


    static void AddChainBtx(ArrayList _heads, MFSubscene _parent, MFSavePointCloudPack _parm, IResultContainer _res)
    {
      MFScan Scan = _parent.Scan;
      RayInfoEx rnf = Scan.Conf;
      IRayDeflector rdefl = rnf.Deflector;


      int hsfac = _parm.HorSparse;
      int na = _parent.NAreas;


      ScanParams Par = Scan.Head;
      SphericalResolution hRes = (Par.GetHRes() );
      double dX = hRes.UnitsPerPoint * rdefl.HAspect() * hsfac;
      double dY = _parm.VerSparse * _parent.Parent.VRes * rdefl.VAspect();

      string OutFile = null;

      string lower = _parm.Name.ToLower();
      string ext = System.IO.Path.GetExtension(_parm.Name).ToUpper();
      if (ext.StartsWith(".")) ext = ext.Substring(1);
      OutFile = _parm.Name;

      SaveBTXv2 fbtx = new SaveBTXv2(OutFile, dX, dY, rnf, _parm);
      
      uint PS = (uint)Scan.PStart;
      uint PE = (uint)Scan.PEnd;
      // The start position is the midpoint of the scan's range, computed in unsigned arithmetic:
      // 100 and 300 give 200.
      fbtx.PStart = (int)(PS + (PE - PS) / 2);


      fbtx.SetProc(_res);
      LogW.Default.LogEx.WriteLine("Save {0}: HS={1}, VS={5:F2}, OnGrid={2}, dx={3:F2}, dy={4:F2}",
        _parm.Fmt, _parm.HorSparse, _parm.VOnGrid, new SphericalResolution(dX).PPD, new SphericalResolution(dY).PPD, _parm.VerSparse );

      SphericalArea[] ars = _parent.Angles;
      for (int ai = 0; ai < na; ai++ )
      {
        int MB = ars[ai].Bottom.Units;
        int MT = ars[ai].Top.Units;
        int PL = ars[ai].Left.Units;
        int PR = ars[ai].Right.Units;

        // Cell counts include both edges, so a 3600-unit span with a dX of 10 gives 361 columns.
        int NX = (int)((uint)(PR - PL) / dX) + 1;
        int NY = (int)((uint)(MT - MB) / dY) + 1;

        // Areas with a non-positive step or count, or with 2^30 cells or more, are logged and
        // skipped without a chain.
        if (NX <= 0 || NY <= 0 || dX <= 0 || dY <= 0 || (long)NX*(long)NY >= 1024L*1024*1024)
        {
          LogW.Default.LogEx.WriteLine("***** In AddChainBtx: NX={0}, NY={1}, dx={2:G6}, dy={3:G6}", NX, NY, dX, dY);
          LogW.Default.LogEx.WriteLine("******* m0={0}, m1={1}, p0={2}, p1={3}", MB, MT, PL, PR);
          continue;
        }

        MF_BTXPartV2 proc = fbtx.AddArea(PL, NX, dX, MB, NY, dY, _parm.VOnGrid);
        // AddArea can return null, and then that area gets no chain.
        if (proc != null)
          _parent.AddChain(ai, proc, _heads);
      }

      fbtx.Create();
    }

  }
}
