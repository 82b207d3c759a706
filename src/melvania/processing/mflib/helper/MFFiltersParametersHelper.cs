/*
 * Loads, saves and converts project parameters through their XML form, FiltersParameters. Every
 * public method goes through one of the paired Cvt methods, which move the version, processing
 * class, save flag, resolve algorithm, central distance and SmoothLF between the flat
 * ProjectParameters and the nested XML sections, and copy the filter settings property by
 * property. The algorithm enums map only Direct and Heuristic1D; any other value throws, so an
 * unknown algorithm fails the whole load or save.
 */
using BsStructScanApi;
using melvania.lib.Gen;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using norlania.lib.system;
using System;

namespace melvania.processing.mflib.helper
{
    public class MFFiltersParametersHelper
    {
        public static ProjectParameters ReadFromFile(string fn)
        {
            // Reads the XML with XmlClassHelper and then converts it to the flat form.
            var inp = (FiltersParameters)XmlClassHelper.LoadXML(fn, typeof(FiltersParameters));
            return Cvt(inp);
        }
        public static string ConvertToXMLstring(ProjectParameters arg)
        {
            var pars = Cvt(arg);
            Stream stream = new MemoryStream();
            XmlSerializer serializer = new XmlSerializer(typeof(FiltersParameters));
            // On a failed save the stream is closed and null is returned rather than a partial
            // string.
            bool res = XmlClassHelper.XMLSave(pars, typeof(FiltersParameters), stream);
            if (!res)
            {
                stream.Close();
                return null;
            }
            string xmlstring = null;
            try
            {
                // Writing leaves the stream position at the end, so it must be rewound before the
                // reader can see the XML.
                stream.Seek(0, SeekOrigin.Begin);
                StreamReader reader = new StreamReader(stream);
                xmlstring = reader.ReadToEnd();
            }
            catch { }
            finally
            {
                stream.Close();
            }
            return xmlstring;
        }
        public static ProjectParameters ConvertFromXMLstring(string xml)
        {
            FiltersParameters pars = null;
            TextReader str = new StringReader(xml);
            try
            {
                XmlTextReader reader = new XmlTextReader(str);
                // With no resolver, external resources such as DTDs or entities named in the XML
                // are not fetched while parsing.
                reader.XmlResolver = null;
                XmlSerializer serialiser = new XmlSerializer(
                   typeof(FiltersParameters));
                // A deserialization error propagates to the caller; the finally block still closes
                // the string reader.
                pars = (FiltersParameters)serialiser.Deserialize(reader);
            }
            finally
            {
                str.Close();
            }
            return Cvt(pars);                
        }
        public static void SaveToFile(ProjectParameters parm, string fn)
        {
            FiltersParameters pars = Cvt(parm);
            XmlClassHelper.XMLSave(pars, typeof(FiltersParameters), fn);
        }

        private static ProjectParameters Cvt(FiltersParameters par)
        {
            ProjectParameters res = new ProjectParameters();
            res.MajorVersion = par.Version.Major;
            res.MinorVersion = par.Version.Minor;
            res.ProcessingClass = par.ProcessingClass;
            res.SaveResolvedPoints = par.ProjectManage.SaveResolvedPoints;
            res.Algorithm = Cvt(par.MakeScan.Algorithm);
            res.CentralDistance=par.MakeScan.CentralDistance;
            res.SmoothLF=par.MakeScan.SmoothLF;
            // The filter settings are copied property by property rather than shared, so the
            // result does not alias the XML object's Filters.
            norlania.lib.system.StructTools.CopyAllProperties(par.Filters, res.Filters);
            return res;
        }
        private static ResolveAlgorithm Cvt(RU_Algorithm _ruAlgorithm)
        {
            switch (_ruAlgorithm)
            {
                case RU_Algorithm.Direct: return ResolveAlgorithm.Direct;
                case RU_Algorithm.Heuristic1D: return ResolveAlgorithm.Heuristic1D;
                default:
                    throw (new Exception("Wrong Resolve Algorithm Type: " + _ruAlgorithm.ToString()));
            }
        }
        private static FiltersParameters Cvt(ProjectParameters par)
        {
            FiltersParameters res = new FiltersParameters();
            // Each nested section gets a new instance before its fields are set, since the values
            // are written into these sections below.
            res.Filters = new FiltersType();
            res.MakeScan = new MakeScanType();
            res.ProjectManage = new ProjManageType();
            res.Version = new FiltersParametersVersion();
            res.ProcessingClass = par.ProcessingClass;
            res.Version.Major = par.MajorVersion;
            res.Version.Minor = par.MinorVersion;
            res.ProcessingClass = par.ProcessingClass;
            res.ProjectManage.SaveResolvedPoints = par.SaveResolvedPoints;
            res.MakeScan.Algorithm = Cvt(par.Algorithm);
            res.MakeScan.CentralDistance = par.CentralDistance;
            res.MakeScan.SmoothLF = par.SmoothLF;
            norlania.lib.system.StructTools.CopyAllProperties(par.Filters, res.Filters);
            return res;
        }
        private static RU_Algorithm Cvt(ResolveAlgorithm _ruAlgorithm)
        {
            switch (_ruAlgorithm)
            {
                case ResolveAlgorithm.Direct: return RU_Algorithm.Direct;
                case ResolveAlgorithm.Heuristic1D: return RU_Algorithm.Heuristic1D;
                default:
                    throw (new Exception("Wrong Resolve Algorithm Type: " + _ruAlgorithm.ToString()));
            }
        }
    }
}
