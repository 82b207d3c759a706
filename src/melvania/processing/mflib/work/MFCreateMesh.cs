using System.Collections.Generic;
using System.Globalization;
using System.IO;
using norlania.lib.math.geom;

namespace melvania.processing.mflib.work
{
    /// <summary>
    /// Collects the triangles of all parts and writes them, when the last part ends, as a
    /// Wavefront OBJ text file (vertices in metres).
    /// </summary>
    public class MFCreateMesh
    {
        string m_fn;
        internal int Parts;
        List<VD3> m_v = new List<VD3>();
        List<int[]> m_f = new List<int[]>();

        public MFCreateMesh(string fn)
        {
            m_fn = fn;
        }

        internal void AddPart(VD3[] verts, List<int[]> faces)
        {
            int b = m_v.Count;
            m_v.AddRange(verts);
            foreach (int[] f in faces)
                m_f.Add(new int[] { f[0] + b, f[1] + b, f[2] + b });
            if (--Parts > 0)
                return;
            using (StreamWriter w = new StreamWriter(m_fn))
            {
                foreach (VD3 v in m_v)
                    w.WriteLine(string.Format(CultureInfo.InvariantCulture, "v {0:F6} {1:F6} {2:F6}", v.X / 1e6, v.Y / 1e6, v.Z / 1e6));
                foreach (int[] f in m_f)
                    w.WriteLine("f {0} {1} {2}", f[0] + 1, f[1] + 1, f[2] + 1);
            }
        }
    }
}
