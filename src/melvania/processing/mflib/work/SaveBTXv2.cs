using System.Collections.Generic;
using System.IO;
using System.Text;
using melvania.processing.mflib.common;

namespace melvania.processing.mflib.work
{
    /// <summary>
    /// Writes a gridded point file, one section per area, when the last area ends: "BTX2", units
    /// (um per coordinate unit, 1000), DX, DY (angle units per cell, doubles), PStart, number of
    /// sections; per section start column, start row (angle units / step), columns, height, then
    /// column by column height x (x, y, z floats, amplitude int); empty cells are zero.
    /// </summary>
    public class SaveBTXv2
    {
        string m_fn;
        double m_dx, m_dy;
        public int PStart;
        IResultContainer m_proc;
        List<MF_BTXPartV2> m_parts = new List<MF_BTXPartV2>();
        int m_open;

        public SaveBTXv2(string fn, double dX, double dY, RayInfoEx conf, MFSavePointCloudPack parm)
        {
            m_fn = fn;
            m_dx = dX;
            m_dy = dY;
            m_conf = conf;
        }

        internal RayInfoEx m_conf;

        public void SetProc(IResultContainer proc)
        {
            m_proc = proc;
        }

        public MF_BTXPartV2 AddArea(int PL, int NX, double dX, int MB, int NY, double dY, bool onGrid)
        {
            MF_BTXPartV2 p = new MF_BTXPartV2(this, PL, NX, dX, MB, NY, dY);
            m_parts.Add(p);
            return p;
        }

        public void Create()
        {
            m_open = m_parts.Count;
            if (m_open == 0)
                Write();
        }

        internal void PartDone()
        {
            if (--m_open == 0)
                Write();
        }

        void Write()
        {
            using (BinaryWriter w = new BinaryWriter(new FileStream(m_fn, FileMode.Create)))
            {
                w.Write(Encoding.ASCII.GetBytes("BTX2"));
                w.Write(1000);
                w.Write(m_dx);
                w.Write(m_dy);
                w.Write(PStart);
                w.Write(m_parts.Count);
                foreach (MF_BTXPartV2 p in m_parts)
                    p.Write(w);
            }
            if (m_proc != null)
                m_proc.EndProcess(m_fn);
        }
    }
}
