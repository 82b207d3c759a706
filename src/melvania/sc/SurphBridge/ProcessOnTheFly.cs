using System.IO;
using norlania.lib.math.scan;
using melvania.sc.ScanStreaming;

namespace melvania.sc.SurphBridge
{
    /// <summary>
    /// Decoder for the static scan; the points it keeps also draw the preview. No caller gives
    /// the first int a meaning.
    /// </summary>
    public class ProcessOnTheFly : ProcessOnTheFlyScanBase
    {
        readonly ScanPreview m_preview = new ScanPreview();

        public ProcessOnTheFly(SphericalScanData spd, TextWriter log, int first, int minIntensity, int minMirrorAngle)
        {
            m_minIntensity = minIntensity;
            m_minMirrorAngle = minMirrorAngle;
        }

        public override IC7ProcBuffers GetProc()
        {
            var proc = (C7ProcBuffersV2)base.GetProc();
            proc.PointsDecoded = m_preview.AddPoints;
            return proc;
        }

        public ScanPreview GetPreview()
        {
            return m_preview;
        }
    }
}
