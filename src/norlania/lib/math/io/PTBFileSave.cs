using System.IO;
using System.Text;

namespace norlania.lib.math.io
{
    /// <summary>
    /// Writes a PTB point file: "PTB1", resolution (double, um per step), point count (int), then
    /// per point x, y, z in resolution steps and the amplitude, four ints each.
    /// </summary>
    public class PTBFileSave
    {
        BinaryWriter m_w;
        double m_res;
        public int NPoints;

        public PTBFileSave(string fn, double res)
        {
            m_res = res > 0 ? res : 1;
            m_w = new BinaryWriter(new FileStream(fn, FileMode.Create));
            m_w.Write(Encoding.ASCII.GetBytes("PTB1"));
            m_w.Write(m_res);
            m_w.Write(0);
        }

        public void AddPoint(double x, double y, double z, int amp)
        {
            m_w.Write(MyMath.Round(x / m_res));
            m_w.Write(MyMath.Round(y / m_res));
            m_w.Write(MyMath.Round(z / m_res));
            m_w.Write(amp);
            NPoints++;
        }

        public void Close()
        {
            if (m_w == null)
                return;
            m_w.Seek(12, SeekOrigin.Begin);
            m_w.Write(NPoints);
            m_w.Close();
            m_w = null;
        }
    }
}
