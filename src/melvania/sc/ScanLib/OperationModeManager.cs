using System;
using System.Collections;
using melvania.lib.Gen;
using melvania.lib.HWEnv;
using melvania.lib.Interfaces;
using melvania.sc.ScanStreaming;
using melvania.sc.SurphBridge;
using norlania.lib.math.scan;
using melvania.sc.HWCore;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// The scan configurations of the loaded RPR and the scanner commands that prepare a scan.
    /// In emulation the device commands only log.
    /// </summary>
    public class OperationModeManager
    {
        readonly ModuleManager m_mm;
        readonly Hashtable m_configs = new Hashtable();
        string m_current;
        int m_passIdx;

        public OperationModeManager() : this(null)
        {
        }

        public OperationModeManager(ModuleManager _mm)
        {
            m_mm = _mm;
            Instance = this;
        }

        public static OperationModeManager Instance { get; private set; }

        public static ModuleManager Modules
        {
            get { return Instance != null && Instance.m_mm != null ? Instance.m_mm : ModuleManager.Instance; }
        }

        public static void Dispose()
        {
            Instance = null;
        }

        public Hashtable Configs
        {
            get { return m_configs; }
        }

        /// <summary>
        /// Loads the configurations of the RPR; the current one is the RPR's default.
        /// </summary>
        public void Initialize()
        {
            m_configs.Clear();
            var prv = ScannerEnv.PrvContent;
            if (prv == null)
                return;
            foreach (string name in prv.ConfigurationNames())
                m_configs[name] = prv.GetConfigParams(name);
            m_current = prv.Config;
        }

        public string[] GetAllConfigurationNames()
        {
            var names = new string[m_configs.Count];
            m_configs.Keys.CopyTo(names, 0);
            Array.Sort(names);
            return names;
        }

        public string GetDefaultConfig()
        {
            return ScannerEnv.DefaultConfigName;
        }

        public string GetCurrentCfgName()
        {
            return m_current;
        }

        /// <summary>
        /// The parameters of a configuration; an unknown or null name gives the defaults.
        /// </summary>
        public ConfigModeParams GetConfigParams(string name)
        {
            if (name != null && m_configs.ContainsKey(name))
                return (ConfigModeParams)m_configs[name];
            var d = new ConfigRelatedData();
            return new ConfigModeParams
            {
                configName = name ?? d.ConfigName,
                NPass = d.NPass,
                PointsRate = d.PointsRate,
                BytesPerPoint = d.BytesPerPoint,
                CompressCf = d.CompressCf
            };
        }

        /// <summary>
        /// Makes a known configuration current and applies its CBUS values; null or empty means
        /// the default one.
        /// </summary>
        public bool SetConfigurationX(string name)
        {
            if (string.IsNullOrEmpty(name))
                name = GetDefaultConfig();
            if (name == null || !m_configs.ContainsKey(name))
            {
                Env.WriteLine("Unknown configuration {0}", name);
                return false;
            }
            m_current = name;
            SetCBUSConfiguration(name);
            return true;
        }

        /// <summary>
        /// Writes the CBUS values of a configuration to the parameters that the modules registered;
        /// false when there is no such configuration or no modules.
        /// </summary>
        public bool SetCBUSConfiguration(string name)
        {
            var prv = ScannerEnv.PrvContent;
            var mm = Modules;
            var conf = prv != null && mm != null ? prv.GetConfiguration(name) : null;
            if (conf == null)
                return false;
            foreach (CBUSHParameter p in mm.GetCBUSParameters().Values)
            {
                try
                {
                    if (conf.GetCbusParams(0, p.ID.ToString()) != null)
                        p.SoftSet(conf.GetCbusValue(0, p.ID.ToString()));
                }
                catch (Exception ex)
                {
                    Env.WriteLine("CbusValue Error" + ex.Message);
                }
            }
            return true;
        }

        public void SetPassIdx(int idx)
        {
            m_passIdx = idx;
        }

        public void SetFreq(int f)
        {
            HWEnv.WriteLine("SetFreq({0})", f);
        }

        public void TiltOn(bool on)
        {
            HWEnv.WriteLine("Tilt {0}", on ? "on" : "off");
        }

        public void CMEAS()
        {
            HWEnv.WriteLine("CMEAS");
        }

        public void SoundOn(bool on)
        {
            HWEnv.WriteLine("Sound {0}", on ? "on" : "off");
        }

        /// <summary>
        /// The encoder data of the deflection system, or empty data when it has none.
        /// </summary>
        public IEncoderData GetEncoderData()
        {
            var mm = Modules;
            var ds = mm != null ? mm.DeflectionSystem() : null;
            return (ds != null ? ds.MEncoderData : null) ?? new EncoderData();
        }

        StreamScanHelper m_helper;

        /// <summary>
        /// The device stream of the communication module.
        /// </summary>
        public StreamScanHelper Helper
        {
            get { return m_helper ?? (m_helper = new UsbIsoStreamHelper()); }
        }

        public TimeStamp PrepareForScan()
        {
            if (HWDebugging.EmulationMode)
            {
                HWEnv.WriteLine("PrepareForScan");
                return TimeStamp.Zero;
            }
            var cm = Modules.GetCommunicationModule();
            return ((cm.m_digital as ModuleBase) ?? cm.parent).PrepareForScan();
        }

        /// <summary>
        /// Resets the converter before the pass set by SetPassIdx streams.
        /// </summary>
        public TimeStamp PrepareForScanStart()
        {
            HWEnv.WriteLine("PrepareForScanStart pass {0}", m_passIdx);
            if (HWDebugging.EmulationMode)
                return TimeStamp.Zero;
            var lvds = Modules.GetCommunicationModule().m_digital.LVDS;
            return lvds != null ? lvds.PrepareForScan() : TimeStamp.Zero;
        }
    }
}
