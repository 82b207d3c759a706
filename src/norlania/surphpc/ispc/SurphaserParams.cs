/*
 * Holds a scan's secondary options, mode parameters, file name, preferences, camera options and
 * converter text as a data contract. DeepCopy round-trips the object through
 * DataContractSerializer in memory, so only [DataMember] properties are carried into the copy, and
 * the copy gets newly built objects for them. CreateDefaultParams turns on MirrorDown and PanRet
 * and sets the default configuration name, full-volume scan regions and 30 for both densities. It
 * leaves the other members at their defaults.
 */
using System.IO;
using System.Runtime.Serialization;
using melvania.lib.Interfaces;
using melvania.sc.SurphBridge;
using norlania.lib.math.scan;

namespace norlania.surphpc.ispc
{
    /// <summary>
    /// Scan parameters and preferences of the model host, exchanged as a data contract.
    /// </summary>
    [DataContract]
    public class SurphaserParams
    {
        [DataMember]
        public ScanOptions SecondaryOptions { get; set; }

        [DataMember]
        public ScanModeParams ScanParams { get; set; }

        [DataMember]
        public string ScanFileName { get; set; }

        [DataMember]
        public long TimeStampLastModified { get; set; }

        [DataMember]
        public byte[] XmlPrefs { get; set; }

        /// <summary>
        /// Minutes of battery left below which a warning is raised.
        /// </summary>
        [DataMember]
        public double BatteryWarningTime { get; set; }

        [DataMember]
        public CameraParams CameraOptions { get; set; }

        [DataMember]
        public string ConverterString { get; set; }

        public SurphaserParams DeepCopy()
        {
            var ser = new DataContractSerializer(typeof(SurphaserParams));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, this);
                // Rewinds so that ReadObject reads from the start of what WriteObject just wrote;
                // without this it would start at the end of the stream.
                ms.Position = 0;
                return (SurphaserParams)ser.ReadObject(ms);
            }
        }

        public static SurphaserParams CreateDefaultParams()
        {
            return new SurphaserParams
            {
                SecondaryOptions = new ScanOptions
                {
                    MirrorDown = true,
                    PanRet = true
                },
                ScanParams = new ScanModeParams
                {
                    ConfigurationName = ScannerEnv.DefaultConfigName,
                    ScanRegions = ZPolygon.FromFullVolume().ToArray(),
                    HDens = 30,
                    VDens = 30
                }
            };
        }
    }
}
