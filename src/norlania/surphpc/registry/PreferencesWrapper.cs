/*
 * Turns stored preferences into a SurphaserParams object. The factory takes the stored bytes, or
 * the DataContract XML of the default parameters when no environment is set or nothing loads, and
 * hands the same bytes back through its out argument. ParamsFromPreferences deserialises those
 * bytes anew on each call and repairs the result against fresh defaults and the scanner's
 * configuration list.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using norlania.lib.math.scan;
using norlania.surphpc.ispc;

namespace norlania.surphpc.registry
{
    /// <summary>
    /// Preferences as the serialised SurphaserParams: the stored ones, else the defaults.
    /// </summary>
    public class PreferencesWrapper
    {
        private readonly byte[] m_xml;
        private readonly TextWriter m_log;

        private PreferencesWrapper(TextWriter _log, byte[] _xml)
        {
            // A null log becomes TextWriter.Null, so later writes need no null check.
            m_log = _log ?? TextWriter.Null;
            m_xml = _xml;
        }

        public static PreferencesWrapper CreatePreferenceWrapper(TextWriter _log, out byte[] _xml)
        {
            // With no environment set, the short-circuit skips LoadPrefs and the defaults are
            // serialised instead.
            if (ParamsHelper.SEnvironment == null || !ParamsHelper.LoadPrefs(_log, out _xml))
            {
                using (var ms = new MemoryStream())
                {
                    new DataContractSerializer(typeof(SurphaserParams)).WriteObject(ms, SurphaserParams.CreateDefaultParams());
                    _xml = ms.ToArray();
                }
            }
            return new PreferencesWrapper(_log, _xml);
        }

        public SurphaserParams ParamsFromPreferences(ScannerConstants _constants)
        {
            SurphaserParams res = null;
            try
            {
                using (var ms = new MemoryStream(m_xml))
                    res = (SurphaserParams)new DataContractSerializer(typeof(SurphaserParams)).ReadObject(ms);
            }
            catch (Exception e)
            {
                m_log.WriteLine("Invalid preferences, using defaults: {0}", e.Message);
            }
            // One default object fills the gaps: bytes that fail to deserialise yield the whole
            // default, and a result missing only SecondaryOptions or ScanParams gets just those
            // parts.
            SurphaserParams def = SurphaserParams.CreateDefaultParams();
            if (res == null)
                res = def;
            if (res.SecondaryOptions == null)
                res.SecondaryOptions = def.SecondaryOptions;
            if (res.ScanParams == null)
                res.ScanParams = def.ScanParams;
            string conf = res.ScanParams.ConfigurationName;
            // A name the scanner constants do not list, or any name when that list is null, is
            // cleared to an empty string; a null name stays null.
            if (conf != null && (_constants.ScannerConfigs == null || !_constants.ScannerConfigs.Contains(conf)))
                res.ScanParams.ConfigurationName = "";
            return res;
        }
    }
}
