/*
 * Holds the settings for processing a scan and exporting markers, point cloud and pictures, and
 * converts them to and from a command-line style argument string. toString writes each set option
 * as a -name:value token and quotes any token with a space. fromString splits such a string with
 * SplitParamString and hands each token to ApplyString, collecting the rejected ones. GetPreAlign
 * and GetPostAlign derive settings for the steps before and after alignment. Both build their file
 * names with MakeExportName from the scan name, so the names they use agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using norlania.lib.math.io;
using norlania.lib.system;

namespace norlania.lib.math.scan
{
    /// <summary>
    /// Options shared by processing tasks: extra transform, camera, cloud and marker export, and
    /// the wait and temp-file flags.
    /// </summary>
    public class CommonExportParams
    {
        /// <summary>
        /// Extra linear transform applied to result
        /// </summary>
        public String ExtraTransform;

        /// <summary>
        /// Information for camera markers extraction from photo
        /// </summary>
        public ProcessCameraInfo CameraData;

        /// <summary>
        /// Point cloud export configuration
        /// </summary>
        public CloudExportParams CloudParams;

        /// <summary>
        /// Marker export options
        /// </summary>
        public MarkerExportParams MrkExportParams;

        /// <summary>
        /// Delete temporary files
        /// </summary>
        public bool DeleteTempFiles;

        /// <summary>
        /// Wait until commited processsing actually finishes
        /// </summary>
        public bool WaitFlag;

        /// <summary>
        /// Keeps a file name only if the file exists. Otherwise it nulls the name through the ref
        /// and returns false, so later null checks drop that option.
        /// </summary>
        internal static bool Check(ref String fn)
        {
            if (File.Exists(fn)) return true;
            fn = null;
            return false;
        }

    }

    public class ProcessScanData : CommonExportParams
    {
        /// <summary>
        /// Scan file 
        /// </summary>
        public String ScanName;

        /// <summary>
        /// Rpr file
        /// </summary>
        public String RPRName;

        /// <summary>
        /// Scanning areas declaration.
        /// </summary>
        public ZPolygon Areas;

        /// <summary>
        /// Final brightness correction of images
        /// </summary>
        public double ExportBrightness;

        /// <summary>
        /// Use histogram data from scan file for brightness correction
        /// </summary>
        public bool AdjustBrightness;

        /// <summary>
        /// Low-frequency image smoothing radius in pictures
        /// </summary>
        public int LFSmooth;


        /// <summary>
        /// Phisical distance to center of part
        /// observation radius
        /// 0=determine by data, -1=infinity
        /// </summary>
        public double CentralDistance;

        /// <summary>
        /// Marker altitude, um
        /// </summary>
        public double Altitude;

        /// <summary>
        /// Radial distortion correction factor
        /// </summary>
        public double DistCorr;

        /// <summary>
        /// Coordinate system to export
        /// </summary>
        public int CoordSystem;

        /// <summary>
        /// Base marker file
        /// </summary>
        public BaseMarkersData BaseMrkData;

        /// <summary>
        /// Marker and point cloud quality settings
        /// </summary>
        public ProcessScanFilters Filters;

        /// <summary>
        /// Settings for marker search
        /// </summary>
        public MarkerSearchParams MrkSearchParams;

        /// <summary>
        /// Settings for picture export
        /// </summary>
        public PictureExportParams PicParams;

        public ProcessScanData()
        {
            // The default areas are written with semicolons. toString turns them into colons, and
            // the areas option passes that text straight to ZPolygon.Parse.
            Areas = ZPolygon.Parse("-2520;2520;45;180;-2520;2520;-180;-45");
            ExportBrightness = -1;
            LFSmooth = 1;
            BaseMrkData.BaseMrkUnits = "auto";
            BaseMrkData.ExpandBase = true;
            CoordSystem = 0;
            Filters.UseMinAmp = Filters.UseMinAreaSize = Filters.UseIncAngle = true;
            Filters.MaxAmp = 100;
            Filters.MinAreaSize = 20;
            Filters.IncidenceAngle = 5;
            MrkSearchParams.RMin = 15;
            MrkSearchParams.RMax = 250;
            MrkSearchParams.RectangularQual = 0.66;
            MrkSearchParams.SphericalQual = 0.05;
        }

        public ProcessScanData Copy()
        {
            // Starts from a default instance and then overwrites its fields from this one via
            // StructTools.CopyAllFields.
            ProcessScanData scand = new ProcessScanData();
            StructTools.CopyAllFields(this, scand);
            return scand;
        }

        internal static void AddParam(List<String> list, String name, String x)
        {
            // A null or empty value adds nothing, so an unset option disappears from the string. A
            // token containing a space is wrapped whole in double quotes, which SplitParamString
            // strips. For example, "-scan:" with C:\My Scans\a.scn gives "-scan:C:\My Scans\a.scn"
            // in quotes.
            if (String.IsNullOrEmpty(x)) return;
            x = name + x; list.Add(x.IndexOf(' ') >= 0 ? "\"" + x + "\"" : x);
        }


        /// <summary>
        /// Builds the string that fromString reads back. ScanName must be set, since
        /// Path.GetFullPath needs a path.
        /// </summary>
        public String toString()
        {
            List<String> args = new List<String>();
            // When an RPR name is set, it follows the scan path after '::'. ApplyString's scan
            // case splits it off the same way.
            AddParam(args, "-scan:", Path.GetFullPath(ScanName) + (RPRName == null ? "" : "::" + RPRName));
            AddParam(args, "-areas:", Areas.ToString().Replace(';', ':'));
            AddParam(args, "-brightness:", InvDouble.toString(ExportBrightness, "F2") + (AdjustBrightness ? ":A" : ""));
            AddParam(args, "-lfsmooth:", LFSmooth.ToString());
            AddParam(args, "-altitude:", InvDouble.toString(Altitude, "F2"));
            AddParam(args, "-dcorr:", InvDouble.toString(DistCorr, "F3"));
            AddParam(args, "-cdist:", InvDouble.toString(CentralDistance, "F3"));
            if (BaseMrkData.BaseMrkFile != null)
                AddParam(args, "-base:", BaseMrkData.GetString());
            if (CameraData.HasCamera())
                AddParam(args, "-camera:", CameraData.GetString());
            // Added directly rather than through AddParam, so the filters token is always present
            // and never quoted. ApplyString accepts a bare "filters" as well as one with
            // parameters.
            args.Add("-filters" + Filters.GetString());
            if (CoordSystem != 0)
                AddParam(args, "-coords:", ExportCoords.GetString(CoordSystem));
            if (ExtraTransform != null)
                AddParam(args, "-transform:", Path.GetFullPath(ExtraTransform));
            bool needrect;
            // The marker-search mode is written only when some task needs markers. The needrect
            // flag selects its form.
            if (NeedMarkersSearch(out needrect))
                AddParam(args, "-mrkmode:", MrkSearchParams.GetString(needrect));
            if (MrkExportParams.FileName != null)
                AddParam(args, "-markers:", MrkExportParams.GetString());
            if (CloudParams.FileName != null)
                AddParam(args, "-cloud:", CloudParams.GetString());
            if (PicParams.FileName != null)
                AddParam(args, "-image:", PicParams.GetString());
            if (WaitFlag) args.Add("-wait");
            if (DeleteTempFiles) args.Add("-deletetempfiles");
            return String.Join(" ", args);
        }

        /// <summary>
        /// Markers are needed for a camera that wants them, and then needrect stays true. Otherwise
        /// needrect copies MrkSearchParams.FindRect, and a base marker file or a marker export
        /// still makes the result true. For example, with the camera off, a base file set and
        /// FindRect false, the method returns true with needrect false.
        /// </summary>
        public bool NeedMarkersSearch(out bool needrect)
        {
            needrect = true;
            if (CameraData.UseCamera && CameraData.NeedMarkers) return true;
            needrect = MrkSearchParams.FindRect;
            if (BaseMrkData.BaseMrkFile != null) return true;
            if (MrkExportParams.FileName != null) return true;
            return false;
        }

        public static ProcessScanData fromString(String arg, out List<String> extra)
        {
            return fromStrings(SplitParamString(arg), out extra);
        }

        /// <summary>
        /// Tokens are applied in order to a default instance, so for options stored in plain fields
        /// a later repeat wins. Every token ApplyString rejects, including malformed ones, goes to
        /// extra.
        /// </summary>
        public static ProcessScanData fromStrings(List<String> args, out List<String> extra)
        {
            extra = new List<String>();
            ProcessScanData wa = new ProcessScanData();
            foreach (String oarg in args)
                if (!wa.ApplyString(oarg)) extra.Add(oarg);
            return wa;
        }




        /// <summary>
        /// Appends ext to the scan name without its extension. GetPreAlign, GetMrkName and
        /// GetPostAlign all use it, so their names match.
        /// </summary>
        public String MakeExportName(String ext)
        {
            return IO.GetFullNameWithoutExtension(ScanName) + ext;
        }

        /// <summary>
        /// Derives the pre-alignment pass. Base markers, camera, extra transform and temp-file
        /// deletion are off. Markers are exported as mrk in um to the _ex.mrk name, and a requested
        /// cloud goes to _ex.btx as btx in um.
        /// </summary>
        public ProcessScanData GetPreAlign()
        {
            // Working on a copy leaves this instance's settings intact for GetPostAlign.
            ProcessScanData wa = Copy();
            wa.DeleteTempFiles = false;
            wa.BaseMrkData.BaseMrkFile = null;
            wa.CameraData.UseCamera = false;
            wa.ExtraTransform = null;
            wa.MrkExportParams.FileName = GetMrkName();
            wa.MrkExportParams.Format = "mrk";
            wa.MrkExportParams.Units = "um";
            if (CloudParams.FileName != null)
            {
                wa.CloudParams.FileName = MakeExportName("_ex.btx");
                wa.CloudParams.Format = "btx";
                wa.CloudParams.Units = "um";
            }
            return wa;
        }

        public String GetMrkName()
        {
            return MakeExportName("_ex.mrk");
        }

        /// <summary>
        /// Fills the post-alignment export. CloudName is the same _ex.btx name that GetPreAlign
        /// exports to, and it is set only when a cloud was requested. The user's marker options
        /// pass only when a marker file was asked for. MrkName, BaseName and the _ex.tra transform
        /// name are always set.
        /// </summary>
        public ExportCloudAndMarkers GetPostAlign()
        {
            ExportCloudAndMarkers ecma = new ExportCloudAndMarkers();
            if (CloudParams.FileName != null)
            {
                ecma.CloudName = MakeExportName("_ex.btx");
                ecma.CloudParams = CloudParams;
            }
            if (MrkExportParams.FileName != null)
                ecma.MrkExportParams = MrkExportParams;
            ecma.MrkName = MakeExportName("_ex.mrk");
            // The new base file lands in the same folder as the _ex.mrk file.
            ecma.BaseName = Path.Combine(Path.GetDirectoryName(ecma.MrkName), "$$newbase.mrk");
            ecma.ExtraTransform = MakeExportName("_ex.tra");
            ecma.CameraData = CameraData;
            ecma.ScanName = ScanName;
            ecma.WaitFlag = WaitFlag;
            ecma.DeleteTempFiles = DeleteTempFiles;
            return ecma;
        }


        /// <summary>
        /// The string is upper-cased before the search, so chr should be an upper-case letter; then
        /// 'a' and 'A' both match 'A'.
        /// </summary>
        internal static bool HasLetter(String str, char chr)
        {
            return str.ToUpper().IndexOf(chr) >= 0;
        }

        /// <summary>
        /// For these options, the value starts with a file name that SSplit cuts off at '::'.
        /// Single colons inside a path, such as after a drive letter, therefore survive. For
        /// camera, a photo folder follows as a second '::' part.
        /// </summary>
        internal static string[] CmdsWithFile = new string[]
			{"camera","scan","markers","image","cloud","base","scanname"};

        /// <summary>
        /// Returns the text before the first '::' and leaves what follows it in srest. Without '::'
        /// the whole rest is returned and srest becomes empty, and an empty srest returns null. For
        /// example, "a.mrk::mm:auto" returns "a.mrk" and leaves "mm:auto".
        /// </summary>
        internal static String SSplit(ref String srest)
        {
            if (srest == "") return null;
            int indx = srest.IndexOf("::");
            if (indx < 0)
            {
                String last = srest;
                srest = "";
                return last;
            };
            String first = srest.Substring(0, indx);
            srest = srest.Substring(indx + 2);
            return first;
        }



        /// <summary>
        /// Returns true when the token was understood and applied. It returns false for unknown
        /// names, for tokens without ':' other than filters, wait and deletetempfiles, and for any
        /// exception, which the catch swallows. The leading '-' is optional.
        /// </summary>
        public bool ApplyString(String arg)
        {
            try
            {
                if (String.IsNullOrEmpty(arg) || arg == "-")
                    return false;
                if (arg[0] == '-') arg = arg.Substring(1);
                // A bare "filters" is handled here, before the ':' check would reject it.
                if (arg == "filters")
                    return Filters.FillFromString(new string[] { });
                if (arg == "wait") { WaitFlag = true; return true; }
                if (arg == "deletetempfiles") { DeleteTempFiles = true; return true; }
                // Only the first ':' ends the name, so values may contain more colons.
                int pos = arg.IndexOf(':');
                if (pos < 0) return false;
                String strcmd = arg.Substring(0, pos);
                String sFileName = null;
                String sPhotoFolder = null;
                String srest = arg.Substring(pos + 1);
                if (Array.IndexOf(CmdsWithFile, strcmd) >= 0)
                {
                    sFileName = SSplit(ref srest);
                    if (strcmd == "camera")
                        sPhotoFolder = SSplit(ref srest);
                }
                // With an empty rest there are no parameters, so prms[0] below throws and the
                // catch returns false. For example, "brightness:" is rejected.
                String[] prms = srest == "" ? new String[] { } : srest.Split(':');
                switch (strcmd)
                {
                    // Text after the first '::' becomes the RPR name, mirroring toString.
                    case "scan": ScanName = sFileName; RPRName = (srest == "" ? null : srest); break;
                    case "areas": Areas = ZPolygon.Parse(srest); break;
                    case "brightness":
                        ExportBrightness = InvDouble.Parse(prms[0]);
                        // A second parameter containing A in either case turns on histogram
                        // adjustment. toString writes this as ":A".
                        AdjustBrightness = prms.Length > 1 && HasLetter(prms[1], 'A'); break;
                    case "lfsmooth": LFSmooth = Int32.Parse(prms[0]); break;
                    case "altitude": Altitude = InvDouble.Parse(prms[0]); break;
                    case "dcorr": DistCorr = InvDouble.Parse(prms[0]); break;
                    case "cdist": CentralDistance = InvDouble.Parse(prms[0]); break;
                    case "base": return BaseMrkData.FillFromStrings(sFileName, prms);
                    case "camera": return CameraData.FillFromString(sFileName, sPhotoFolder, prms);
                    case "filters": return Filters.FillFromString(prms);
                    case "coords": CoordSystem = ExportCoords.FillFromString(prms); break;
                    // The transform keeps the whole rest, colons included, so a full path passes
                    // unchanged.
                    case "transform": ExtraTransform = srest; break;
                    case "mrkmode": if (!MrkSearchParams.FillFromString(prms)) return false; break;
                    case "markers": return MrkExportParams.FillFromString(sFileName, prms);
                    case "image": return PicParams.FillFromString(sFileName, prms);
                    case "cloud": return CloudParams.FillFromString(sFileName, prms);
                    default: return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Splits on spaces and skips runs of them. A token starting with '"' runs until a '"' that
        /// ends the string or precedes a space, and both quotes are dropped. For example, -wait
        /// "-scan:C:\My Scans\a.scn" -lfsmooth:1 yields -wait, the scan token with its space kept,
        /// and -lfsmooth:1.
        /// </summary>
        internal static List<String> SplitParamString(String str)
        {
            List<String> lst = new List<string>();
            int nchrs = str.Length;
            bool quoted = false;
            int strt = -1;
            for (int ich = 0; ich < nchrs; ich++)
            {
                if (strt < 0)
                {
                    if (str[ich] == ' ') continue;
                    // Advancing ich past the opening quote keeps that quote from being tested as a
                    // closing one.
                    if (str[ich] == '"') { strt = ++ich; quoted = true; }
                    else
                    {
                        strt = ich; quoted = false;
                    }
                }
                if (quoted)
                {
                    // A quote followed by anything but a space, or by nothing at the end, does not
                    // close the token.
                    if (str[ich] == '"' && (ich == nchrs - 1 || str[ich + 1] == ' '))
                    {
                        lst.Add(str.Substring(strt, ich - strt));
                        strt = -1;
                    }
                }
                else
                {
                    if (str[ich] == ' ')
                    {
                        lst.Add(str.Substring(strt, ich - strt));
                        strt = -1;
                    }
                }
            }
            // A token still open at the end takes the rest of the string. An unclosed quote
            // therefore keeps everything after it.
            if (strt >= 0)
                lst.Add(str.Substring(strt));
            return lst;
        }

        public void CheckFiles()
        {
            // A base marker file that does not exist is dropped. toString then omits -base, and
            // NeedMarkersSearch stops counting it.
            Check(ref BaseMrkData.BaseMrkFile);
        }


        /// <summary>
        /// With these names null, toString leaves out the marker, cloud and picture exports, and
        /// NeedMarkersSearch stops counting a marker export.
        /// </summary>
        public void ClearTasks()
        {
            MrkExportParams.FileName = null;
            CloudParams.FileName = null;
            PicParams.FileName = null;
        }


    }

}
