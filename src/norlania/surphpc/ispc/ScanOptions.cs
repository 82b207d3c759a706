/*
 * Data-contract bag of seven boolean scan options. Each one is false unless set;
 * CreateDefaultParams in SurphaserParams turns on MirrorDown and PanRet.
 */
using System.Runtime.Serialization;

namespace norlania.surphpc.ispc
{
    /// <summary>
    /// Secondary options of a scan.
    /// </summary>
    [DataContract]
    public class ScanOptions
    {
        [DataMember]
        public bool MirrorDown { get; set; }

        [DataMember]
        public bool PreviewAutoExport { get; set; }

        [DataMember]
        public bool ForceFindZero { get; set; }

        [DataMember]
        public bool DeletePreview { get; set; }

        [DataMember]
        public bool PanRet { get; set; }

        [DataMember]
        public bool DetailedLog { get; set; }

        [DataMember]
        public bool SoundOn { get; set; }
    }
}
