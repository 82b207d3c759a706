/*
 * Processes a subset of a scan scene, cut into areas that are intersections of the parent scene's
 * areas with requested angle areas. Two back-reference arrays tie each area to its parent area and
 * to the requested area or marker it came from. Every job follows the same order: clear the
 * chains, attach one filtering chain per area (which registers itself on the parent scene's chain
 * for the matching parent area), run MFProcess.ComputeChain over the collected heads, then clear
 * the chains again. An amplitude histogram is filled on every chain as a side effect of any job.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using melvania.CorrLib;
using melvania.lib.Gen;
using melvania.lib.GenEx;
using melvania.lib.Interfaces;

using norlania.lib.math;
using norlania.lib.math.geom;

using melvania.processing.mflib.common;
using melvania.processing.mflib.work;
using melvania.processing.mflib.resolve;
using melvania.processing.mflib.readc3d;

namespace melvania.processing.mflib.project
{
    // interval of angles. 
    public class MFSubscene
    {
        public MFSubscene() { }

        const double R3 = 10.0;

        public MFScene Parent;                    // Parent. 
        public MFScan Scan { get { return Parent.Scan; } }
        public MFFiltersExt Parm;

        // Areas for scan. 
        public int NAreas;
        public SphericalArea[] Angles;

        // backref - only intersection with parent
        // backref2 - intersection with param areas
        public int[] AreasBackRef;
        /// <summary>
        /// AreasBackRef2 is null when SetAngles found no intersection; FindMarkersVV then handles
        /// zero areas.
        /// </summary>
        public int[] AreasBackRef2;

        //
        // constructor from parent. 
        public MFSubscene(MFScene parent, MFFiltersExt _filt)
        {
            Parent = parent;
            Parm = _filt;
            // The clone copies the areas (SphericalArea is a struct); both back-reference maps
            // start as the identity.
            Angles = (SphericalArea[])Parent.Angles.Clone();
            NAreas = Angles.GetLength(0);
            AreasBackRef = new int[NAreas];
            AreasBackRef2 = new int[NAreas];
            for (int a = 0; a < NAreas; a++)
                AreasBackRef[a] = AreasBackRef2[a] = a;
        }

        /// <summary>
        /// Adds the spans bb[1]-bb[0] and bb[3]-bb[2] and multiplies by bb[5]-bb[4]. Example bb =
        /// {0,100,200,250,10,30} gives (100+50)*20 = 3000.
        /// </summary>
        public double GetBBoxArea()
        {
            int[] bb = SphericalArea.BoundBox(Angles);
            double DX = -bb[0] + bb[1] - bb[2] + bb[3];
            double DY = -bb[4] + bb[5];
            return DX * DY;
        }

        //
        // constructor from angles
        public MFSubscene(MFScene parent, MFFiltersExt _filt, SphericalAngle[] _angles)
        {
            Parent = parent;
            Parm = _filt;
            // SetAngles reads Parent.Angles, so Parent must be set first.
            SetAngles(_angles);
        }

        public double GetTotalArea()
        {
            double sum = 0;
            for (int k = 0; k < NAreas; k++)
                sum += Angles[k].Area;
            return sum;
        }

        /// <summary>
        /// Divides the total area by the area covered by one point: horizontal units per point
        /// times vertical units per point times the deflector's vertical aspect. Example: area
        /// 1,000,000 with 10, 5 and 2 gives 10000 points.
        /// </summary>
        public double EstimateNPoints()
        {
            double sum = GetTotalArea();
            sum /= Scan.Head.GetHRes().UnitsPerPoint *
                Scan.Head.GetVRes().UnitsPerPoint *
                Scan.Conf.Deflector.VAspect();
            return Math.Round(sum);
        }

        //
        // store angles
        public void SetAngles(SphericalAngle[] ang)
        {
            // The requested angles become areas and are cut against the parent's areas, which also
            // fills both back-reference arrays.
            SphericalArea[] areas = SphericalArea.FromAnglesArray(ang);
            ScanAreas cans_areas = new ScanAreas(areas);
            Angles = IntersectAreas(areas, Parent.Angles, out AreasBackRef, out AreasBackRef2);
            NAreas = Angles.GetLength(0);
        }

        /// <summary>
        /// Walks parent-major, so results keep the parent order. Example: with 2 parent areas and 3
        /// requested ones, hits (0,1), (1,0) and (1,2) give backref [0,1,1] and backref2 [1,0,2].
        /// </summary>
        private static SphericalArea[] IntersectAreas(SphericalArea[] ang, SphericalArea[] parent, out int[] backref, out int[] backref2)
        {
            List<SphericalArea> resList = new List<SphericalArea>();
            List<int[]> backList = new List<int[]>();

            // find all intersections Inter_ij = parent_i ∩ ang_j
            for (int i = 0; i < parent.Length; i++)
                for (int j = 0; j < ang.Length; j++)
                {
                    // sa is a copy (SphericalArea is a struct), so parent[i] stays as it is.
                    SphericalArea sa = parent[i];
                    if (sa.IntersectWith(ang[j])) // sa != ∅
                    {
                        resList.Add(sa);
                        backList.Add(new int[2] { i, j });
                    }
                }

            // When nothing overlaps, the whole parent area set is kept with an identity backref
            // and no backref2.
            if (resList.Count == 0) // no intersection
            {
                int k = parent.Length;
                backref = new int[k];
                backref2 = null;
                for (int i = 0; i < k; i++) backref[i] = i;
                return (SphericalArea[])parent.Clone();
            }

            int res = resList.Count;
            backref = new int[res];
            backref2 = new int[res];
            for (int i = 0; i < res; i++)
            {
                backref[i] = backList[i][0];
                backref2[i] = backList[i][1];
            }
            return resList.ToArray();
        }
        #region "Process"

        // build Pack
        internal void BuildPack(IMFParamsPack _obj)
        {
            var l = new List<IMFParamsPack>();
            l.Add(_obj);
            BuildPack(l);
        }
        /// <summary>
        /// Chains are cleared before building so earlier processors are not rerun, and again
        /// afterwards so later jobs start empty. Packs of any other type add nothing.
        /// </summary>
        internal void BuildPack(List<IMFParamsPack> _objList)
        {
            ClearChain();
            Scan.ClearChain();
            Parent.ClearChain();
            ArrayList heads = new ArrayList();
            foreach (var _obj in _objList)
            {
                if (_obj is MFSavePointCloudPack)
                    MFCloud.AddChain(heads, this, _obj as MFSavePointCloudPack);
                else if (_obj is MFBuildPicturePack)
                    MFPicture.AddChain(heads, this, _obj as MFBuildPicturePack);
            }
            // Every pack's processors hang on the same chains, so one pass over the scan serves
            // all of them.
            MFProcess.ComputeChain(heads, "Compute Pack");
            LogWin.Default.Log.WriteLine("ComputePack - ready");
            ((IProgress)LogWin.Default).SetText("Computing Complete");
            ((IProgress)LogWin.Default).SetProgress(0);
            ClearChain();
            Scan.ClearChain();
            Parent.ClearChain();
            GC.Collect();
        }

        public RSPadCS ComputeAmpPicture(double _ppd,
                int _maxNP,
                bool _savedist,
                bool _savephases)
        {
            return ComputeAmpPicture(null,_ppd, _maxNP, _savedist, _savephases);
        }
        /// <summary>
        /// Builds a flat, non-spherical picture; BuildPack runs the chain and the picture builder
        /// stores its pad in obj.Result, which is returned.
        /// </summary>
        public RSPadCS ComputeAmpPicture(MFGetPointFunc func,
                double _ppd,
                int _maxNP,
                bool _savedist,
                bool _savephases)
        {
            MFBuildPicturePack obj = new MFBuildPicturePack();
            obj.SphericalCS = false;
            obj.MaxNPoints = _maxNP;
            obj.PPD = _ppd;
            obj.SaveDistance = _savedist;
            obj.Result = null;
            obj.DFunc = func;
            BuildPack(obj);
            return obj.Result;
        }

        public AmpHist GetAHist() { return AHist; }

        /// <summary>
        /// Two passes over the scan: the first feeds every resolved point into the fit, the second
        /// builds a picture whose distances come from the fitted result's GetPointDist.
        /// </summary>
        public RSPadCS BestFit(MFBestFitMode mode, double dx)
        {
            MFBestFit fit = new MFBestFit(mode,Scan.Conf,Scan.Head.GetHRes().PPD*180);
            ComputeFullChain(fit, "Best Fit: Step1");

            var res = fit.GetResult();
            RSPadCS padCS = ComputeAmpPicture(new MFGetPointFunc(res.GetPointDist),dx, 20000000, true, false);
            res.Print();
            return padCS;
        }
        #endregion


        #region Build Pictures
        public AmpHist AHist;
        public AmpHist AHistD;

        MFFiltering[] m_Chains;

        /// <summary>
        /// Drops this subscene's per-area chains and the histogram builder, so the next AddChain
        /// builds both anew.
        /// </summary>
        internal void ClearChain()
        {
            m_Chains = null;
            BldHist = null;
        }

        BuildAmpHist BldHist;
        /// <summary>
        /// Each area gets one filtering chain, created on first use with the filter parameters,
        /// that area's angles and the point resolution, and attached to the parent scene under
        /// AreasBackRef[npart]. Later calls for the same area only append their processor. If the
        /// scan has no chain, the local chains are dropped so none tied to an old scan chain is
        /// reused.
        /// </summary>
        public void AddChain(int npart, MFProcessResolvedPoints proc, ArrayList heads)
        {
            if (Scan.Chain == null)
                ClearChain();
            if (m_Chains == null)
            {
                m_Chains = new MFFiltering[NAreas];
            }
            MFFiltering chain = m_Chains[npart];
            if (chain == null)
            {
                chain = new MFFiltering();
                chain.SetParams(Parm, Scan.Conf);
                chain.SetAngles(Angles[npart]);
                ScanParams  sp = Scan.Head;
                // Vertical units per point are scaled by the deflector's vertical aspect, as in
                // EstimateNPoints.
                chain.SetSRes(sp.GetHRes().UnitsPerPoint, (sp.GetVRes().UnitsPerPoint * Scan.Conf.Deflector.VAspect()));
                Parent.AddChain(AreasBackRef[npart], chain, heads);
                m_Chains[npart] = chain;
                if (BldHist == null)
                {
                    AHist = new AmpHist(20000);
                    BldHist = new BuildAmpHist(AHist);
                }
                // The histogram builder is added when the chain is created, ahead of every
                // processor added later.
                chain.AddProcessor(BldHist);
            }
            chain.AddProcessor(proc);
        }

        internal void PurgeResults() { }

        #endregion

        #region "markers"

        /// <summary>
        /// Sets up one marker finder per area, for the marker chosen by AreasBackRef2, runs them in
        /// one pass, and writes the results back into mrk. Areas pointing outside mrk are logged
        /// and skipped.
        /// </summary>
        public void FindMarkersVV(MarkerAA[] mrk,
            bool saveRSP,
            out Hashtable res,
            MFMarkersOptions mopt,bool exactrad)
        {
            MFMarkers[] MO = new MFMarkers[NAreas];
            ArrayList heads = new ArrayList();
            Scan.ClearChain(); Parent.ClearChain();

            // When AreasBackRef2 is null no area is searched, yet every marker's type is still
            // reset to Empty below.
            int n = AreasBackRef2 == null ? 0 : Math.Min(AreasBackRef2.Length, NAreas);
            // Попробуем даже так, контролируя размерность MFScene.      
            if (n != NAreas)
                LogWin.Default.LogEx.WriteLine("Bad BackAreas: ln={0}, NAreas={1}", n, NAreas);

            for (int i = 0; i < n; i++)
            {
                int j = AreasBackRef2[i];               
                if (j < 0 || j >= mrk.Length)
                {
                    LogWin.Default.LogEx.WriteLine("Error (1) in FindMarkers: i={0}, j={1}, mrk.Length={2}", i, j, mrk.Length);
                    continue;
                }
                SphericalArea ang = Angles[i];
                MFMarkerInfo obj = new MFMarkerInfo(mrk[j].Name, mrk[j].Type,
                     ang, mrk[j].p1, exactrad, mopt);
                MO[i] = new MFMarkers(
                     Scan.Conf,
                     Scan.Head.GetHRes(),
                     Scan.Head.GetVRes(),
                     obj,
                     saveRSP);
                AddChain(i, MO[i], heads);
            }
            melvania.processing.mflib.common.MFProcess.ComputeChain(heads, "Find Markers");
            Scan.ClearChain(); Parent.ClearChain();

            // collect results
            res = null;
            if (saveRSP) res = new Hashtable();
            for (int i = 0; i < mrk.Length; i++)
                mrk[i].Type = MarkerType.Empty;
            // One counter serves all names, so duplicates become "A", "A%1" and then a repeated
            // "B" becomes "B%2".
            int ccnt = 1; // счетчик для "псевдонимов" маркеров
            if (!saveRSP)
            {
                for (int i = 0; i < n; i++)
                {
                    int j = AreasBackRef2[i];
                    if (j < 0 || j >= mrk.Length)
                    {
                        LogWin.Default.LogEx.WriteLine("Error (1) in FindMarkers: i={0}, j={1}, mrk.Length={2}", i, j, mrk.Length);
                        continue;
                    }
                    // When several areas map to one marker, each call overwrites mrk[j], so the
                    // last such area decides.
                    mrk[j] = BestMarker(mrk[j], MO[i].Res);
                }
                return;
            }
            for (int i = 0; i < n; i++)
            {
                int j = AreasBackRef2[i];
                if (j < 0 || j >= mrk.Length)
                {
                    LogWin.Default.LogEx.WriteLine("Error (1) in FindMarkers: i={0}, j={1}, mrk.Length={2}", i, j, mrk.Length);
                    continue;
                }
                mrk[j] = BestMarker(mrk[j], MO[i].Res);
                {
                    MarkerDrawing obj = MO[i].MInfo;
                        // Without drawing info the marker is still updated above; only the table
                        // entry is skipped.
                        if (obj == null) continue;
                        string key = mrk[j].Name;
                        if (res.ContainsKey(key))
                            key += "%" + ccnt++;
                        res.Add(key, obj);
                }
            }
        }
        /// <summary>
        /// Picks the candidate with the lowest qual; with no candidates an Empty marker is
        /// returned. The result keeps the input's name when it has none and always takes the
        /// input's px and py.
        /// </summary>
        private MarkerAA BestMarker(MarkerAA mrk,
            MarkerAA[] p)
        {
            double minq=Double.MaxValue;
            MarkerAA best = new MarkerAA("",0,0,0,MarkerType.Empty);
            if (p != null)
            {
                VD3 pv1, pv2;
                pv1 = mrk.Point3D.Normalize();
                foreach (MarkerAA mx in p)
                {
                     pv2 = mx.Point3D.Normalize();
                     pv2.Dist2(pv1);
                     if (mx.qual < minq)
                     {
                         minq = mx.qual;
                         best = mx;
                     }
                 }
            }
            if( best.Name==""|| best.Name==null)
                best.Name = mrk.Name;
            best.px=mrk.px;
            best.py=mrk.py;
            return best;
        }
        #endregion
        /// <summary>
        /// All areas feed the same collector, each through its own MFCombinePoints wrapper.
        /// </summary>
        public void ComputeFullChain(MFCollectResolvedPoints proc,string s)
        {
            Scan.ClearChain();
            ArrayList heads = new ArrayList();
            for (int i = 0; i < NAreas; i++)
            {
                MFCombinePoints mo = new MFCombinePoints(proc);
                AddChain(i, mo, heads);
            }
            MFProcess.ComputeChain(heads, s);
            Scan.ClearChain();
        }

        #region Spherical Image
        /// <summary>
        /// Builds a picture in the spherical system over all points; PPD is π/180 divided by _res,
        /// so _res = 0.01 gives about 1.745.
        /// </summary>
        public RSPadM GetSphericalImage(double _res)
        {
            MFBuildPicturePack obj = new MFBuildPicturePack();
            obj.DFunc = null;
            obj.MaxNPoints = int.MaxValue;
            obj.PPD = Math.PI / 180 / _res;
            obj.SphericalCS = true;
            BuildPack(obj);
            return obj.Result.RSP;
        }

        #endregion
        #region Mesh
        /// <summary>
        /// Writes one mesh to fn from all areas, each built by its own part-mesh interpolator
        /// feeding the shared MFCreateMesh.
        /// </summary>
        public void CreateMesh(string fn, double res, int MaxNPoints)
        {
            var obj = new MFCreateMesh(fn);
            double Ss = GetTotalArea();
            // The finest allowed resolution spreads MaxNPoints over the total area. Example: area
            // 4,000,000 and 10,000 points give min_res 20, so a requested res of 10 is raised to
            // 20.
            double min_res = Math.Sqrt(Ss / MaxNPoints);
            // указанное разрешение слишком высоко, мы
            // ограничены размерами сетки
            if (res < min_res)
            {
                LogWin.Default.LogEx.WriteLine("*** Mesh Resolutution reduced from {0:F2} PPD to {1:F2} PPD",
                    SphericalAngle.UnitsPerTurn / 360 / res, SphericalAngle.UnitsPerTurn / 360 / min_res);
                res = min_res;
            }
            Scan.ClearChain();
            var heads = new ArrayList();
            int n = NAreas;
            for (int k = 0; k < n; k++)
            {
                var mp = new MFCreatePartMesh( 
                    Angles[k], 
                    res, false, Scan.Conf);
                mp.SetProcessor(obj);
                var m = mp.CreateInterpolator(
                    Scan.Head.GetHRes(),
                    Scan.Head.GetVRes());
                AddChain(k, m, heads);
            }
            MFProcess.ComputeChain(heads, "Create Mesh " + fn);
            Scan.ClearChain();
            obj = null; heads = null;
            GC.Collect();
        }
        #endregion
        /// <summary>
        /// Returns bb[4], the lower bound of the vertical span used by GetBBoxArea.
        /// </summary>
        internal int GetBottom()
        {
            int[] bb = SphericalArea.BoundBox(Angles);
            return bb[4];
        }
    }

    // calc histogram
    internal class BuildAmpHist : MFProcessResolvedPoints
    {
        AmpHist m_hist;
        internal BuildAmpHist(AmpHist _hist)
        {
            m_hist = _hist;
        }
        /// <summary>
        /// Counts only points with bit 2 set in Flag and bins the upper 16 bits of the amplitude;
        /// Amp 0x00050000 lands in bin 5.
        /// </summary>
        public override void Process(MFResolvedPtsLine pts)
        {
            int np = pts.LPts;
            MFResolvedPoint[] ptr = pts.Points;
            for (int i = 0; i < np; i++)
            {
                if ((ptr[i].Flag & 2) != 0)
                {
                    int amp = ptr[i].Amp >> 16;
                    m_hist.AddPoint(amp);
                }
            }
        }
        public override void Abort() { }
        public override void DoClose() { }
    }

}
