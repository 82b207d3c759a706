/*
 * Holds one export job and converts it to and from a command line made of "-name:value" tokens
 * plus the bare flags "-wait" and "-deletetempfiles". The job covers the source cloud, markers,
 * base markers and scan name, together with the inherited camera, transform and output settings.
 * toString writes the tokens, and fromString splits a string with ProcessScanData.SplitParamString
 * and passes each token to ApplyString. A token that ApplyString refuses is gathered into the
 * extra list instead of stopping the parse. The nested camera, marker and cloud settings are
 * filled by the FillFromString methods of the structs in ProcessScanDataUtils.
 */
using System;
using System.Collections.Generic;
using System.Text;
using norlania.lib.system;
using System.IO;


namespace norlania.lib.math.scan
{
    public class ExportCloudAndMarkers : CommonExportParams
    {
        public string CloudName;
        public string MrkName;
        public string BaseName;
        public string ScanName;

        public ExportCloudAndMarkers Copy()
        {
            var res = new ExportCloudAndMarkers();
            StructTools.CopyAllFields(this, res);
            return res;
        }

        /// <summary>
        /// The tokens come out in a fixed order: source cloud, source markers, base, camera and
        /// scan name, transform, marker output, cloud output, then the flags; Path.GetFullPath
        /// resolves relative names against the current directory at the time of the call.
        /// </summary>
        public string toString()
        {
            var cmd = new System.Collections.Generic.List<string>();
            if (CloudName != null)
                ProcessScanData.AddParam(cmd, "-srccloud:", Path.GetFullPath(CloudName));
            if (MrkName != null)
            {
                ProcessScanData.AddParam(cmd, "-srcmarkers:", Path.GetFullPath(MrkName));
                // The base token is written only when MrkName is set, so a BaseName without
                // markers does not survive a round trip through the string.
                if (BaseName != null)
                    ProcessScanData.AddParam(cmd, "-base:", Path.GetFullPath(BaseName));
            }
            // HasCamera also requires the camera parameter file to exist on disk, so a missing
            // file drops both the camera token and the scan-name token.
            if (CameraData.HasCamera())
            {
                ProcessScanData.AddParam(cmd, "-camera:", CameraData.GetString());
                if (ScanName != null)
                    ProcessScanData.AddParam(cmd, "-scanname:", ScanName);
            }
            if (ExtraTransform != null)
                ProcessScanData.AddParam(cmd, "-transform:", Path.GetFullPath(ExtraTransform));
            if (MrkExportParams.FileName != null)
                ProcessScanData.AddParam(cmd, "-markers:", MrkExportParams.GetString());
            if (CloudParams.FileName != null)
                ProcessScanData.AddParam(cmd, "-cloud:", CloudParams.GetString());
            // The flags are bare tokens without a colon, and ApplyString matches them before it
            // looks for one.
            if (WaitFlag)
                cmd.Add("-wait");
            if (DeleteTempFiles)
                cmd.Add("-deletetempfiles");

            return string.Join(" ", cmd);
        }

        public static ExportCloudAndMarkers fromString(string arg, out System.Collections.Generic.List<string> extra)
        {
            return fromStrings(ProcessScanData.SplitParamString(arg), out extra);
        }

        public static ExportCloudAndMarkers fromStrings(System.Collections.Generic.List<string> args, out System.Collections.Generic.List<string> extra)
        {
            // extra is always a new list, even when every token is accepted.
            extra = new System.Collections.Generic.List<string>();
            var res = new ExportCloudAndMarkers();
            foreach (var arg in args)
            {
                // Parsing carries on after a refused token, and refused tokens land in extra in
                // their input order.
                if (!res.ApplyString(arg))
                    extra.Add(arg);
            }
            return res;
        }

        /// <summary>
        /// Returns false for anything not shaped as "-name:value", for an unknown name, for a
        /// sub-parser that refuses its arguments, or for any exception.
        /// </summary>
        public bool ApplyString(string arg)
        {
            try
            {
                // A null or empty token, or one that does not begin with '-', is refused at once.
                if (String.IsNullOrEmpty(arg) || arg[0] != '-')
                    return false;
                if (arg == "-wait") { WaitFlag = true; return true; }
                if (arg == "-deletetempfiles") { DeleteTempFiles = true; return true; }
                // Only the first colon separates the name from the value, and any later colons
                // stay in the value; for example "-cloud:out.las::fmt:m" gives cmd "cloud" and
                // params_str "out.las::fmt:m" before any splitting.
                int pos = arg.IndexOf(':');
                if (pos < 0)
                    return false;
                string cmd = arg.Substring(1, pos - 1);
                string fn = null;
                string photoFolder = null;
                string params_str = arg.Substring(pos + 1);
                // For names listed in CmdsWithFile, SSplit takes a file name off the front of
                // params_str by ref and leaves the remainder; "camera" takes a second piece the
                // same way for the photo folder.
                if (System.Array.IndexOf(ProcessScanData.CmdsWithFile, cmd) >= 0)
                {
                    fn = ProcessScanData.SSplit(ref params_str);
                    if (cmd == "camera")
                        photoFolder = ProcessScanData.SSplit(ref params_str);
                }
                // An empty remainder gives zero args rather than one empty string, which keeps the
                // Length checks in the sub-parsers meaningful.
                string[] args = (params_str == "" ? new string[] { } : params_str.Split(':'));
                switch (cmd)
                {
                    // srccloud, srcmarkers and transform take the whole remaining value, while
                    // base and scanname take fn, which stays null unless the name is listed in
                    // CmdsWithFile.
                    case "srccloud": CloudName = params_str; break;
                    case "srcmarkers": MrkName = params_str; break;
                    case "base": BaseName = fn; break;
                    case "camera":
                        {
                            // camera, markers and cloud return the sub-parser's result directly,
                            // so when the sub-parser refuses, fromStrings puts the whole token
                            // into extra.
                            return CameraData.FillFromString(fn, photoFolder, args);
                        }
                    case "scanname": ScanName = fn; break;
                    case "transform": ExtraTransform = params_str; break;
                    case "markers":
                        {
                            return MrkExportParams.FillFromString(fn, args);
                        }
                    case "cloud":
                        {
                            return CloudParams.FillFromString(fn, args);
                        }
                    default: return false;
                }
            }
            catch { return false; }
            return true;
        }


        /// <summary>
        /// Checks are input and result files exist, file names are correct, etc
        /// </summary>
        public void CheckFiles()
        {
            // When a source fails Check, the matching output's FileName is cleared so that
            // toString leaves out its token; Check takes the name by ref and may rewrite it.
            if (!Check(ref CloudName)) CloudParams.FileName = null;
            if (!Check(ref MrkName)) MrkExportParams.FileName = null;
            Check(ref ExtraTransform);
            Check(ref BaseName);
        }

        /// <summary>
        /// Only the two output targets are cleared, and the source names and flags are kept.
        /// </summary>
        public void ClearTask()
        {
            MrkExportParams.FileName = null;
            CloudParams.FileName = null;
        }
    }
}
