/*
 * Defines value structs for each group of settings carried in a processing command token. Each
 * struct writes its settings as colon-separated text with GetString and reads them back from the
 * pieces left after splitting on ':'. Numbers are written and read through InvDouble, and sets of
 * options are single letters tested with ProcessScanData.HasLetter. Where a struct has a file, its
 * GetString writes the full path first, then "::", then the other fields.
 * ExportCloudAndMarkers.ApplyString hands the file name and the remaining pieces to the fill
 * methods separately. Most fill methods return false for too few pieces or a missing input file,
 * and the caller then treats the token as unrecognised.
 */
using System;
using System.IO;
using norlania.lib.math;


namespace norlania.lib.math.scan
{
    public struct BaseMarkersData
    {
        public string BaseMrkFile;
        public string BaseMrkUnits;
        public bool ExpandBase;


        internal string GetString()
        {
            // Example: file base.txt, units "m" and ExpandBase true give "<full path>::m:E".
            return Path.GetFullPath(BaseMrkFile) + "::" + BaseMrkUnits + (ExpandBase ? ":E" : "");
        }

        /// <summary>
        /// At least the units piece is required, and the file must already exist; ExpandBase is set
        /// only when a second piece contains E.
        /// </summary>
        internal bool FillFromStrings(string fname, string[] args)
        {
            if (args.Length == 0)
                return false;
            if (!File.Exists(fname))
                return false;
            BaseMrkFile = fname;
            BaseMrkUnits = args[0];
            ExpandBase = (args.Length > 1 && ProcessScanData.HasLetter(args[1], 'E'));
            return true;
        }
    }

    public struct ProcessCameraInfo
    {
        public bool UseCamera;
        public string CameraParameters;
        public string PhotoFolder;
        public bool ImprovePosition;
        public bool SaveDiffPictures;
        public bool NeedMarkers;
        public double Contrast;
        public double Saturation;

        public bool HasCamera()
        {
            // File.Exists returns false for a null path, so an unset CameraParameters makes
            // HasCamera false even when UseCamera is true.
            return (UseCamera && File.Exists(CameraParameters));
        }

        internal string GetString()
        {
            // A null PhotoFolder is written as "." instead of a full path.
            string res = Path.GetFullPath(CameraParameters) + "::" + (PhotoFolder == null ? "." : Path.GetFullPath(PhotoFolder)) + "::";
            if (ImprovePosition) res += 'I';
            if (SaveDiffPictures) res += 'D';
            if (NeedMarkers) res += 'M';
            res += ":" + InvDouble.toString(Contrast, "F2") + ":" + InvDouble.toString(Saturation, "F2");
            return res;
        }

        internal bool FillFromString(string parfile, string folder, string[] args)
        {
            // A .nctri parameter file is accepted on its own, with no check that it exists, no
            // args read and PhotoFolder left unchanged.
            if (Path.GetExtension(parfile).ToLower() == ".nctri")
            {
                UseCamera = true;
                CameraParameters = parfile;
                return true; // no more args
            }
            else
            {
                if (args.Length == 0)
                    return false;
                if (!File.Exists(parfile))
                    return false;
                if (!Directory.Exists(folder))
                    return false;
                // The folder must contain at least one .jpg file or a file matching *.tif*.
                if (Directory.GetFiles(folder, "*.jpg").Length == 0 && Directory.GetFiles(folder, "*.tif*").Length == 0)
                    return false;
                UseCamera = true;
                CameraParameters = parfile;
                PhotoFolder = folder;
                if (args.Length > 0)
                {
                    ImprovePosition = ProcessScanData.HasLetter(args[0], 'I');
                    SaveDiffPictures = ProcessScanData.HasLetter(args[0], 'D');
                    NeedMarkers = ProcessScanData.HasLetter(args[0], 'M');
                    // Contrast and Saturation are overwritten only when their pieces are present;
                    // otherwise they keep whatever values the struct already had.
                    if (args.Length > 1)
                        Contrast = InvDouble.Parse(args[1]);
                    if (args.Length > 2)
                        Saturation = InvDouble.Parse(args[2]);
                }
                else ImprovePosition = SaveDiffPictures = NeedMarkers = false;
                return true;
            }
        }
    }

    public struct ProcessScanFilters
    {
        public bool UseMinAmp, UseMaxAmp, UseMinDist, UseMaxDist, UseIncAngle, UseGapWidth, UseMinAreaSize;
        public double GapWidth, IncidenceAngle;
        public double MinDist, MaxDist, MinAmp, MaxAmp, MinAreaSize;


        internal string GetString()
        {
            string res = "";
            // Each enabled filter appends ":key:value", so a non-empty result starts with ':' and
            // no enabled filters give "". Distances and the angle keep two decimals, while the
            // amplitudes and the area size are rounded to whole numbers.
            if (UseGapWidth) res += ":gap:" + InvDouble.toString(GapWidth, "F2");
            if (UseIncAngle) res += ":alim:" + InvDouble.toString(IncidenceAngle, "F2");
            if (UseMinDist) res += ":dmin:" + InvDouble.toString(MinDist, "F2");
            if (UseMaxDist) res += ":dmax:" + InvDouble.toString(MaxDist, "F2");
            if (UseMinAmp) res += ":amin:" + InvDouble.toString(MinAmp, "F0");
            if (UseMaxAmp) res += ":amax:" + InvDouble.toString(MaxAmp, "F0");
            if (UseMinAreaSize) res += ":asize:" + InvDouble.toString(MinAreaSize, "F0");
            return res;
        }

        internal bool FillFromString(string[] args)
        {
            // The whole struct is reset first, so any filter missing from args ends up disabled.
            this = new ProcessScanFilters();
            // Args are read as key and value pairs; a trailing key with no value is skipped and
            // unknown keys are ignored. For example, {"gap","0.5","dmax","30"} enables only the
            // gap width 0.5 and the maximum distance 30.
            for (int n = 0; n < args.Length - 1; n += 2)
            {
                switch (args[n])
                {
                    case "gap": this.UseGapWidth = true; this.GapWidth = InvDouble.Parse(args[n + 1]); break;
                    case "alim": this.UseIncAngle = true; this.IncidenceAngle = InvDouble.Parse(args[n + 1]); break;
                    case "dmin": this.UseMinDist = true; this.MinDist = InvDouble.Parse(args[n + 1]); break;
                    case "dmax": this.UseMaxDist = true; this.MaxDist = InvDouble.Parse(args[n + 1]); break;
                    case "amin": this.UseMinAmp = true; this.MinAmp = InvDouble.Parse(args[n + 1]); break;
                    case "amax": this.UseMaxAmp = true; this.MaxAmp = InvDouble.Parse(args[n + 1]); break;
                    case "asize": this.UseMinAreaSize = true; this.MinAreaSize = InvDouble.Parse(args[n + 1]); break;
                    default: break;
                }
            }
            return true;
        }
    }

    public struct ExportCoords
    {
        /// <summary>
        /// Bits map to letters as 1 Y, 2 P, 4 T and 8 A; for example, 5 gives "YT".
        /// </summary>
        internal static string GetString(int _orient)
        {
            string res = "";
            if ((_orient & 1) != 0) res += "Y";
            if ((_orient & 2) != 0) res += "P";
            if ((_orient & 4) != 0) res += "T";
            if ((_orient & 8) != 0) res += "A";
            return res;
        }

        /// <summary>
        /// Only args[0] is read, so "PA" gives 2 + 8 = 10 and no args give 0.
        /// </summary>
        internal static int FillFromString(string[] args)
        {
            if (args.Length == 0)
                return 0;
            int res = 0;
            if (ProcessScanData.HasLetter(args[0], 'Y')) res++;
            if (ProcessScanData.HasLetter(args[0], 'P')) res += 2;
            if (ProcessScanData.HasLetter(args[0], 'T')) res += 4;
            if (ProcessScanData.HasLetter(args[0], 'A')) res += 8;
            return res;
        }
    }

    public struct MarkerSearchParams
    {
        public int MaxNMarkers;
        public bool FindRect;
        public bool FindSph;
        public double RMin;
        public double RMax;
        public double RectangularQual;
        public double SphericalQual;


        internal string GetString(bool _frect)
        {
            // R is written when FindRect is set, when the caller forces it, or when spherical
            // search is off, so the letters are never both missing; both flags false still give
            // "R".
            bool br = FindRect || _frect || !FindSph;
            string res = MaxNMarkers.ToString() + ":";
            if (br) res += "R";
            if (FindSph) res += "S";
            res += ":" + InvDouble.toString(RMin, "F3") + ":" + InvDouble.toString(RMax, "F3");
            // The "G" format keeps the quality values at full precision instead of rounding them.
            res += ":" + InvDouble.toString(RectangularQual, "G") + ":" + InvDouble.toString(SphericalQual, "G");
            return res;
        }


        /// <summary>
        /// Only the count is required. With the count alone, the search switches to rectangles only
        /// with qualities 0.66 and 0.05, and RMin and RMax stay unchanged. The radii need pieces 2
        /// and 3, and the qualities need pieces 4 and 5.
        /// </summary>
        internal bool FillFromString(string[] args)
        {
            if (args.Length < 1)
                return false;
            MaxNMarkers = int.Parse(args[0]);
            if (args.Length > 1)
            {
                FindRect = ProcessScanData.HasLetter(args[1], 'R');
                FindSph = ProcessScanData.HasLetter(args[1], 'S');
                if (args.Length > 3)
                {
                    RMin = InvDouble.Parse(args[2]);
                    RMax = InvDouble.Parse(args[3]);
                }
                if (args.Length > 5)
                {
                    RectangularQual = InvDouble.Parse(args[4]);
                    SphericalQual = InvDouble.Parse(args[5]);
                }
            }
            else
            {
                FindRect = true;
                FindSph = false;
                RectangularQual = 0.66;
                SphericalQual = 0.05;
            }
            return true;
        }
    }


    public struct MarkerExportParams
    {
        public string FileName;
        public string Format;
        public string Units;


        internal string GetString()
        {
            return Path.GetFullPath(FileName) + "::" + Format + ":" + Units;
        }

        /// <summary>
        /// This is an output target, so the file is not required to exist; only the format and
        /// units are mandatory.
        /// </summary>
        internal bool FillFromString(string fname, string[] args)
        {
            if (args.Length < 2)
                return false;
            FileName = fname;
            Format = args[0];
            Units = args[1];
            return true;
        }
    }

    public struct CloudExportParams
    {
        public string FileName;
        public string Format;
        public string Units;
        public double Percent;
        public bool EqRes;
        public bool OnGrid;
        public double MaxNPoints;

        internal string GetString()
        {
            string res = Path.GetFullPath(FileName);
            string sbits = "";
            if (EqRes || OnGrid) sbits = ":" + (EqRes ? "E" : "") + (OnGrid ? "G" : "");
            // MaxNPoints is written only when it is above 1, and the E/G piece only when one of
            // those flags is set.
            return res + "::" + Format + ":" + Units + ":" + InvDouble.toString(Percent, "F4") + (MaxNPoints > 1 ? ":" + InvDouble.toString(MaxNPoints, "G6") : "") + sbits;
        }

        /// <summary>
        /// Defaults are Percent 1.0, MaxNPoints 1e12 and no flags. With at least three pieces, a
        /// last piece that does not start with a digit is read as the E/G letters. Each number
        /// between is sorted by size: values up to 1 go to Percent and larger ones to MaxNPoints.
        /// For example, {"las","m","0.5","200000","EG"} gives Percent 0.5, MaxNPoints 200000 and
        /// both flags.
        /// </summary>
        internal bool FillFromString(string fname, string[] args)
        {
            if (args.Length < 2)
                return false;
            FileName = fname;
            Format = args[0];
            Units = args[1];
            Percent = 1.0;
            MaxNPoints = 1e12;
            EqRes = OnGrid = false;
            int N = args.Length - 1;
            if (N >= 2 && !char.IsDigit(args[N][0]))
            {
                EqRes = ProcessScanData.HasLetter(args[N], 'E');
                OnGrid = ProcessScanData.HasLetter(args[N], 'G');
                N--;
            }
            for (int i = 2; i <= N; i++)
            {
                double val = InvDouble.Parse(args[i]);
                if (val <= 1)
                    Percent = val;
                else MaxNPoints = val;
            }
            return true;
        }
    }

    public struct PictureExportParams
    {
        public string FileName;
        public string Format;
        public double Resolution;
        public double MaxNPoints;
        public bool Spherical;

        internal string GetString()
        {
            string res = Path.GetFullPath(FileName);
            return res + "::" + Format + ":" + InvDouble.toString(Resolution, "F2") + ":" + InvDouble.toString(MaxNPoints, "G6") + (Spherical ? ":S" : "");
        }

        /// <summary>
        /// Format and Resolution are required, a last piece "S" (in any case) turns Spherical on,
        /// and a third piece sets MaxNPoints. For example, {"png","0.05","S"} gives Spherical and
        /// keeps MaxNPoints at 1e10.
        /// </summary>
        internal bool FillFromString(string fname, string[] args)
        {
            if (args.Length < 2)
                return false;
            FileName = fname;
            Format = args[0];
            Resolution = InvDouble.Parse(args[1]);
            MaxNPoints = 1e10;
            Spherical = false;
            int N = args.Length - 1;
            if (N >= 2 && (args[N].ToUpper() == "S"))
            {
                Spherical = true;
                N--;
            }
            if (N >= 2)
                MaxNPoints = InvDouble.Parse(args[2]);
            return true;
        }
    }
}
