namespace norlania.lib.math.scan
{
    using System;
    using System.Collections.Generic;

    using melvania.lib.Interfaces;

    /// <summary>
    /// Contains the data required for scanning
    /// </summary>
    public class SphericalScanData
    {
        public string Configuration { get; set; }

        public PanCheckOptions CheckPan { get; set; }

        public string ScanFileName { get; set; }
        /// <summary>Configuration related data</summary>
        private ConfigRelatedData m_crd;
        /// <summary>Density settings</summary>
        public ScanDensity m_dens;
        /// <summary>Scanned areas</summary>
        public SphericalAreas m_areas;
        /// <summary>Volume decimation ratio. It must be a power of 2</summary>
        private uint m_Decimation = 1;
        /// <summary>Is raytracing image resolution X equals to image resolution Y</summary>
        public bool UseRTImageResolution;
        /// <summary>Ray-Tracing image resolution X</summary>
        public int RTImageX;
        /// <summary>Ray-Tracing image resolution Y</summary>
        public int RTImageY;
        public int RTImageResolution = 8;

        /// <summary>Scanned areas</summary>
        public SphericalAreas Areas
        {
            get { return m_areas; }
            set
            {
                m_areas = value;
            }
        }

        /// <summary>Volume decimation ratio. It must be a power of 2</summary>
        public uint DecimationFactor { get { return m_Decimation; } set { m_Decimation = value; } }

        /// <summary>Global scanner properties</summary>
        private static GlobalScannerData m_gsd = new GlobalScannerData();
        /// <summary>Global scanner properties</summary>
        public static GlobalScannerData ScannerData
        { get { return m_gsd; } set { m_gsd = value; } }
        /// <summary>Configuration related data</summary>
        public ConfigRelatedData ConfigData { get { return m_crd; } set { m_crd = value; } }
        /// <summary>Some additional parameters</summary>
        private static ScanExtraParameters m_sep = new ScanExtraParameters();
        /// <summary>Some additional parameters</summary>
        public ScanExtraParameters Extra { get { return m_sep; } }

       /// <summary>
       /// Calibration parametrs
       /// </summary>
        public CalibrSect CalibrationOptions { get; set; }

        /// <summary>
        /// Preview mask
        /// </summary>
        public PreviewMask m_Mask;
     /// <summary>
     /// Is scan a preview scan
     /// </summary>
        public bool IsPreviewScan;
        
      /// <summary>
      /// Region for preview
      /// </summary>
        public ScanRegion PreviewData { get; set; }

        /// <summary>
        /// Scan calibration options
        /// </summary>
        public ScanCalibrationOptions m_ScanOptions;

        /// <summary>
        /// Save Stream in Precomputed format
        /// </summary>
        public bool SavePrecomputedStream {get; set;}

        public bool UseAbsoluteAzimuth { get; set; }
        public bool UseParkingPosition { get; set; }
        public bool UseFastScan { get; set; }
        public bool StopMirrorAfterScan { get; set; }
        public int ParkingPosition { get; set; }

        /// <summary>
        /// Camera parameters
        /// </summary>
        public CameraParams ScanCameraParams { get; set; }

        public SphericalScanData()
        {
            m_crd = new ConfigRelatedData();
            m_dens = new ScanDensity();
            m_areas = new SphericalAreas();
            PreviewData = new ScanRegion();
            CheckPan = PanCheckOptions.CheckPan;
         }

        /// <summary>
        /// Calculate minimum and maximum vertical densities
        /// </summary>
        /// <param name="VDmin">minorant</param>
        /// <param name="VDmax">major</param>
        public void GetVDensLimits(out double VDmin, out double VDmax)
        {
            // PointsRate is in millions of points per second, so this is points per degree of
            // mirror rotation per second; with the default 0.208 it is 208000 / 360 ≈ 577.8.
            double vdis = m_crd.PointsRate  * 1e6 / 360.0;
            // A slower motor gives more points per degree, so the minimum speed sets the maximum
            // density and the maximum speed sets the minimum; with the defaults VDmax ≈ 577.8 /
            // 6.7 ≈ 86.2 and VDmin ≈ 577.8 / 30 ≈ 19.3.
            VDmax = vdis / m_gsd.MinVSpeed;
            VDmin = vdis / m_gsd.MaxVSpeed;
        }


        /// <summary>
        /// Calculate minimum and maximum vertical densities
        /// </summary>
        /// <param name="VDmin"></param>
        /// <param name="VDmax"></param>
        public static void GetVDensLimitsStatic(double pointsRate , out double VDmin, out double VDmax)
        {
            // Same formula as GetVDensLimits but with the point rate passed in, using the shared
            // static speed limits.
            double vdis = pointsRate * 1e6 / 360.0;
            VDmax = vdis / m_gsd.MinVSpeed;
            VDmin = vdis / m_gsd.MaxVSpeed;
        }

        /// <summary>
        /// Calculate minimum and maximum horizontal densities
        /// </summary>
        /// <param name="_ssd">Scan parameters</param>
        /// <param name="HDmin">minorant</param>
        /// <param name="HDmax">major</param>
        public static void GetHDensLimitsStatic(ScanModeParams _ssd, out double HDmin, out double HDmax)
        {
            // The mirror turns PointsRate*1e6/360/VDens times per second; dividing by 360 again
            // gives mirror turns per degree of pan per unit of pan speed. A VDens of zero yields
            // infinity here.
            double vdis = _ssd.ConfigData.PointsRate   * 1e6 / 360.0 / _ssd.VDens / 360.0;
            // As for the vertical case, the minimum horizontal speed gives the maximum density.
            HDmax = vdis / m_gsd.MinHSpeed;
            HDmin = vdis / m_gsd.MaxHSpeed;
        }

        /// <summary>Calculate minimum and maximum horizontal densities</summary>
        /// <param name="_vdens">Vertical density</param>
        /// <param name="HDmin">minorant</param>
        /// <param name="HDmax">major</param>
        public void GetHDensLimits(double _vdens, out double HDmin, out double HDmax)
        {
            // The horizontal limits depend on the chosen vertical density, so the vertical value
            // must be settled before this is called.
            double vdis = m_crd.PointsRate  * 1e6 / 360.0 / _vdens / 360.0;
            HDmax = vdis / m_gsd.MinHSpeed;
            HDmin = vdis / m_gsd.MaxHSpeed;
        }

        /// <summary>Calculate minimum and maximum densities in the case of equal resolution</summary>
        /// <param name="DMin">minorant</param>
        /// <param name="DMax">major</param>
        /// <returns>If there exists any appropriate choice of mirror speed for the equal densities option</returns>
        public bool GetEqDensLimits(out double DMin, out double DMax)
        {
            // With equal densities D, the vertical limit is vdist/speed and the horizontal limit
            // is accur/(D*speed), so D*D must lie within accur/MaxHSpeed..accur/MinHSpeed; hence
            // the square roots.
            double vdist = m_crd.PointsRate  * 1e6 / 360.0;
            double accur = vdist / 360;
            DMin = Math.Max(vdist / m_gsd.MaxVSpeed, Math.Sqrt(accur / m_gsd.MaxHSpeed));
            DMax = Math.Min(vdist / m_gsd.MinVSpeed, Math.Sqrt(accur / m_gsd.MinHSpeed));
            // False means no single density fits both the vertical and horizontal speed limits.
            return DMin <= DMax;
        }

        /// <summary>
        /// Densities within this distance outside a limit still count as valid and are not clamped.
        /// </summary>
        const double DensityTolerance = 0.01;

        /// <summary>
        /// Check if set of densities is OK
        /// </summary>
        public bool CheckDens()
        {
            CheckDensityError errcode;
            return CheckDensityLimits(m_dens.HDens, m_dens.VDens, out errcode);
        }

        /// <summary>
        /// Check if set of densities is OK
        /// </summary>
        public bool CheckDensityLimits(double hdens, double vdens, out CheckDensityError errcode)
        {
            errcode = CheckDensityError.NoError;
            double vmin, vmax;
            GetVDensLimits(out vmin, out vmax);
            // The vertical density is checked first because the horizontal limits are derived from
            // it.
            if (vdens < vmin - DensityTolerance)
                errcode = CheckDensityError.LowVDensity;
            else if (vdens > vmax + DensityTolerance)
                errcode = CheckDensityError.HighVDensity;
            else
            {
                // vmin and vmax are reused here to hold the horizontal limits.
                GetHDensLimits(vdens, out vmin, out vmax);
                if (hdens < vmin - DensityTolerance)
                    errcode = CheckDensityError.LowHDensity;
                else if (hdens > vmax + DensityTolerance)
                    errcode = CheckDensityError.HighHDensity;
                else
                    return true;
            }
            // errcode tells which limit failed; only the first failure found is reported.
            return false;
        }

        public static bool CheckDensityLimitsStatic(ScanModeParams _ssd, out CheckDensityError errcode)
        {
            errcode = CheckDensityError.NoError;
            double vmin, vmax;
            GetVDensLimitsStatic(_ssd.ConfigData.PointsRate, out vmin, out vmax);
            if (_ssd.VDens < vmin - DensityTolerance)
                errcode = CheckDensityError.LowVDensity;
            else if (_ssd.VDens > vmax + DensityTolerance)
                errcode = CheckDensityError.HighVDensity;
            else
            {
                GetHDensLimitsStatic(_ssd, out vmin, out vmax);
                if (_ssd.HDens < vmin - DensityTolerance)
                    errcode = CheckDensityError.LowHDensity;
                else if (_ssd.HDens > vmax + DensityTolerance)
                    errcode = CheckDensityError.HighHDensity;
                else
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Correct densities according to limitation
        /// </summary>
        public void CorrectDens(bool qeq = false)
        {
            // The out arguments write straight back into m_dens, replacing the current densities
            // with the corrected values.
            CorrectDensity(qeq, m_dens.HDens, m_dens.VDens, out m_dens.HDens, out m_dens.VDens);
        }

        /// <summary>
        /// Correct desities according to limits
        /// </summary>
        public bool CorrectDensity(bool eqres, double hres , double vres,
                                                         out double newhres, out double newvres)
        {
            bool qcorrec = false;
            newhres = hres;
            newvres = vres;
            double pmin, pmax;
            // When no equal density fits the limits, the densities are corrected independently
            // even though equal resolution was requested.
            if (eqres && GetEqDensLimits(out pmin, out pmax))
            {
                // A request for equal resolution with different densities counts as a correction,
                // even if both values are in range.
                if (Math.Abs(vres - hres) > DensityTolerance)
                    qcorrec = true;
                if (UpdateDensToLimit(pmin, pmax, ref newhres))
                    qcorrec = true;
                // The vertical density is forced to the corrected horizontal value, so vres itself
                // is ignored in this branch.
                newvres = newhres;
            }
            else
            {
                // The vertical density is clamped first, and the horizontal limits are then
                // computed from the clamped value.
                GetVDensLimits(out pmin, out pmax);
                qcorrec = UpdateDensToLimit(pmin, pmax, ref newvres);
                GetHDensLimits(newvres, out pmin, out pmax);
                if (UpdateDensToLimit(pmin, pmax, ref newhres))
                    qcorrec = true;
            }
            return qcorrec;
        }

        /// <summary>
        /// Correct densities according to limits
        /// </summary>
        private bool UpdateDensToLimit(double a, double b, ref double val)
        {
            // Values within DensityTolerance of a limit stay unchanged, and a clamp sets the value
            // exactly to the limit.
            if (val < a - DensityTolerance)
            {
                val = a;
                return true;
            }
            if (val > b + DensityTolerance)
            {
                val = b;
                return true;
            }
            return false;
        }

        /// <summary>Calculate minimum and maximum densities in the case of equal resolution</summary>
        /// <param name="DMin">minorant</param>
        /// <param name="DMax">major</param>
        /// <returns>If there exists any appropriate choice of mirror speed for the equal densities option</returns>
        public static bool GetEqDensLimitsStatic(double pointsRate , out double DMin, out double DMax)
        {
            var vdist = pointsRate  * 1e6 / 360.0;
            var accur = vdist / 360;
            DMin = Math.Max(vdist / m_gsd.MaxVSpeed, Math.Sqrt(accur / m_gsd.MaxHSpeed));
            DMax = Math.Min(vdist / m_gsd.MinVSpeed, Math.Sqrt(accur / m_gsd.MinHSpeed));
            return DMin <= DMax;
        }

        /// <summary>
        /// Correct densities according to limitation
        /// </summary>
        public static bool CorrectDensityStatic(ref ScanModeParams _ssd)
        {
            double newhres = _ssd.HDens;
            double newvres = _ssd.VDens;
            bool qcorrec = false;
            double pmin, pmax;
            GetVDensLimitsStatic(_ssd.ConfigData.PointsRate, out pmin, out pmax);
            qcorrec = UpdateDensToLimitStatic(pmin, pmax, ref newvres);
            // The horizontal limits are taken from the clamped vertical density.
            _ssd.VDens = newvres;
            GetHDensLimitsStatic(_ssd, out pmin, out pmax);
            if (UpdateDensToLimitStatic(pmin, pmax, ref newhres))
                qcorrec = true;
            // _ssd changes only when something was clamped.
            if (qcorrec)
            {
                _ssd.HDens = newhres;
                _ssd.VDens = newvres;
            }
            return qcorrec;
        }

        /// <summary>
        /// Correct densities according to limits
        /// </summary>
        public static bool UpdateDensToLimitStatic(double a, double b, ref double val)
        {
            if (val < a - DensityTolerance)
            {
                val = a;
                return true;
            }
            if (val > b + DensityTolerance)
            {
                val = b;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Update densities if horizontal speed value is setted
        /// </summary>
        public void UpdateDensBySpeedStatic(ref ScanModeParams _ssd)
        {
            // SpeedSet is cleared after use, so the speeds are turned into densities only once per
            // setting.
            if (m_dens.SpeedSet)
            {
                // VDens = points per second / 360 / motor speed, the inverse of GetVSpeed.
                _ssd.VDens = _ssd.ConfigData.PointsRate * 1e6 / 360.0 / m_dens.VSpeedSet;  // vE  = DV
                _ssd.HDens = m_dens.VSpeedSet / 360.0 / m_dens.HSpeedSet;              // vM = DH
                m_dens.SpeedSet = false;
            }
        }

        /// <summary>
        /// horizontal density
        /// </summary>
        public double HDens
        {
            get { return m_dens.HDens; }
            // Each assignment is clamped right away, so a value read back may differ from the
            // value set.
            set { m_dens.HDens = value; CorrectDens(); }
        }

        /// <summary>
        /// vertical density
        /// </summary>
        public double VDens
        {
            get { return m_dens.VDens; }
            set { m_dens.VDens = value; CorrectDens(); }
        }

        public double ImgDens
        {
            get { return m_dens.ImgDens; }
            set { m_dens.ImgDens = value; }
        }

        /// <summary>
        /// Horizontal Speed (Mirror)
        /// </summary>
        public double HSpeed
        {
            // For example, with VDens 10 and rate 0.208, VSpeed = 208000/360/10 ≈ 57.8, and with
            // HDens 10 this gives ≈ 0.016.
            get { return VSpeed / 360.0 / m_dens.HDens; }
            // The density is derived from VSpeedSet rather than the current VSpeed, so VSpeed
            // should be set first; UpdateDensBySpeed later recomputes both.
            set { m_dens.SpeedSet = true; m_dens.HSpeedSet = value; m_dens.HDens = m_dens.VSpeedSet / 360.0 / value; }
        }

        public static double GetHSpeed(ScanModeParams _cont)
        {
            return GetVSpeed(_cont) / 360.0 / _cont.HDens;
        }

        public static double GetVSpeed(ScanModeParams _cont)
        {
            return (_cont.ConfigData.PointsRate * 1e6 / 360.0 / _cont.VDens);
        }

        /// <summary>
        /// Vertical Speed (Motor)
        /// </summary>
        public double VSpeed
        {
            get { return m_crd.PointsRate * 1e6 / 360.0 / m_dens.VDens; }
            // Sets VDens directly, with no clamping to the density limits.
            set { m_dens.SpeedSet = true; m_dens.VSpeedSet = value; m_dens.VDens = m_crd.PointsRate * 1e6 / 360.0 / value; }
        }

        /// <summary>
        /// Update densities by value of vertical speed
        /// </summary>
        public void UpdateDensBySpeed()
        {
            if (m_dens.SpeedSet)
            {
                m_dens.VDens = m_crd.PointsRate * 1e6 / 360.0 / m_dens.VSpeedSet;  // vE  = DV
                m_dens.HDens = m_dens.VSpeedSet / 360.0 / m_dens.HSpeedSet;              // vM = DH
                m_dens.SpeedSet = false;
            }
        }

        /// <summary>
        ///  Raw data stream size per degree of pan
        /// </summary>
        public double RawStreamSizePerDeg { get { return m_dens.HDens * m_dens.VDens * 360 * m_crd.BytesPerPoint; } }

        public static double GetRawStreamSizePerDeg(ScanModeParams _cont)
        {
            return _cont.HDens * _cont.VDens * 360.0 * _cont.ConfigData.BytesPerPoint;
        }


        /// <summary>
        /// Predicted file size
        /// </summary>
        public double CprFileSize
        {
            // TotalArea/360 scales the full-turn stream size to the scanned area, which is then
            // multiplied by the compression factor and the number of passes.
            get { return RawStreamSizePerDeg * TotalArea(m_areas) / 360d * m_crd.CompressCf * NPass; }
        }

        public static double GetCprFileSize(ScanModeParams _cont, SphericalAreas _areas)
        {
            // Same as CprFileSize but for a ScanModeParams, with NPass taken from its ConfigData.
            return GetRawStreamSizePerDeg(_cont) * TotalArea(_areas) / 360.0 *
                _cont.ConfigData.CompressCf * _cont.ConfigData.NPass;
        }

        /// <summary>
        /// Total angle of sequential pan movements including possible passing a distance without scanning
        /// </summary>
        public static double TotalPanSegments(List<double[]> _PanSegs)
        {
            return SphericalAreas.GetTotalPanAngle(_PanSegs);
        }

        public static double TotalArea(SphericalAreas _areas)
        {
            // Uses the static shared margins, so every instance sees the same values.
            return SphericalAreas.GetTotalArea(_areas, m_sep.DMirrMargin, m_sep.MarkerHalfAngle);
        }

        /// <summary>
        /// Divide a set of pan regions into segments 
        /// that should be scanned sequentially
        /// </summary>
        public List<double[]> PanSegments
        {
            get
            {
                bool qcomplex;
                // r is the pan speed in degrees per second; the margins are scaled by it, so a
                // faster pan gives wider margins and gaps.
                double r = HSpeed * 360.0;
                return SphericalAreas.GetPanSegments(m_areas.m_PanSegs, r * m_sep.DPanMargin, r * m_sep.DPanMinGap, out qcomplex);
            }
        }

        public static List<double[]> GetPanSegments(ScanModeParams _cont, SphericalAreas _areas)
        {
            bool qcomplex;
            double r = GetHSpeed(_cont) * 360.0;
            return SphericalAreas.GetPanSegments(_areas.m_PanSegs, r * m_sep.DPanMargin, r * m_sep.DPanMinGap, out qcomplex);
        }


        /// <summary>
        /// Get horisontal sector of field of view
        /// </summary>
        public static double FOVSector(List<double[]> mPanSegs)
        {
            double p0, p1;
            SphericalAreas.GetPanRange(mPanSegs, out p0, out p1);
            return p1 - p0;
        }

        /// <summary>
        /// Compute scanning duration
        /// </summary>
        public double Time
        {
            get
            {
                // The pan time is the total pan angle divided by degrees per second, plus a fixed
                // setup time for each segment and each pass, all repeated NPass times.
                return (TotalPanSegments(m_areas.m_PanSegs) / 360 / HSpeed
                    + PanSegments.Count * m_sep.TimePerSegment + m_sep.TimePerPass) * NPass;
            }
        }


        public static double GetTime(ScanModeParams _cont, SphericalAreas _areas)
        {
            return (TotalPanSegments(_areas.m_PanSegs) / 360 / GetHSpeed(_cont)
                + GetPanSegments(_cont,_areas).Count * m_sep.TimePerSegment
                + m_sep.TimePerPass) * _cont.ConfigData.NPass;
        }

        public static int GetPictureBounds(SphericalAreas _ma, double _hs, bool qmarg,
          out double p0, out double p1, out double m0, out double m1)
        {
            // The margin is capped at one degree and is zero when qmarg is false.
            double r = qmarg ? Math.Min(1, _hs * 360 * m_sep.DPanMargin) : 0;
            SphericalAreas.GetPanRange(_ma.m_PanSegs, out p0, out p1);
            p0 = p0 - r; p1 = p1 + r;
            return SphericalAreas.GetMirrorRange(_ma.m_Areas, out m0, out m1);
        }

        public long DataLength
        {
            get
            {
                // The result is truncated toward zero by the cast to long.
                return (long)(TotalPanSegments(m_areas.m_PanSegs) * RawStreamSizePerDeg);
            }
        }

        public double BytesPerSec { get { return m_crd.BytesPerPoint * m_crd.PointsRate  * 1e6; } }

        public int VPoints(SphericalScanData _sd)
        {
            // Number of points per full mirror turn; the cast truncates.
            return (int)(360 * _sd.VDens);
        }

        public int NCoil(SphericalScanData _sd)
        {
            return (int)(TotalPanSegments(_sd.m_areas.m_PanSegs) * _sd.HDens);
        }

        public long NPoints(SphericalScanData _sd)
        {
            // Here the area includes the mirror and marker margins added by TotalArea.
            return (long)(TotalArea(_sd.m_areas) * _sd.HDens * _sd.VDens);
        }

        public static long NPointsStatic(SphericalAreas _areas, ScanModeParams _cont)
        {
            double area = TotalArea(_areas);
            return (long)(area * _cont.HDens * _cont.VDens);
        }

        /// <summary>
        /// Required number of data stream passes
        /// </summary>
        public int NPass { get { return m_crd.NPass; } }
    }

    /// <summary>Tables and parameters of the scanner</summary>
    public class GlobalScannerData
    {
        /// <summary>
        /// These two values are not used by this class.
        /// </summary>
        public const double TEncoderMin = 50;
        public const double TEncoderMax = 500;
        /// <summary>The device identifier</summary>
        public string ScannerId = "0";
        /// <summary>Limit speed</summary>
        public double MinVSpeed = 6.7;
        /// <summary>Limit speed</summary>
        public double MaxVSpeed = 30;
        /// <summary>Limit speed</summary>
        public double MinHSpeed = 0.00001;
        /// <summary>Limit speed</summary>
        public double MaxHSpeed = 0.07;
        public double FCrystal = 250.0;
    }
}
