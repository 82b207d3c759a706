/*
 * The int array is pinned at construction, so the address from GetIntPtrBuf stays fixed. Native
 * writers such as IRecFile.AddRaw can then read it in place until Unpin frees the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace melvania.lib.Streaming
{
    /// <summary>
    /// A pinned buffer of 32-bit words passed between filters; PayLoadCountQuads words are valid.
    /// </summary>
    public class PacketSample
    {
        readonly int[] m_buf;
        GCHandle m_handle;

        public PacketSample(int words)
        {
            m_buf = new int[words];
            m_handle = GCHandle.Alloc(m_buf, GCHandleType.Pinned);
        }

        /// <summary>
        /// Count is the capacity in words, while this is the number filled; writers pass
        /// PayLoadCountQuads * 4 bytes.
        /// </summary>
        public uint PayLoadCountQuads { get; set; }

        public int Count
        {
            get { return m_buf.Length; }
        }

        public IntPtr GetIntPtrBuf()
        {
            return m_handle.AddrOfPinnedObject();
        }

        public void Release()
        {
            melvania.sc.ScanLib.Memory.Free(this);
        }

        internal void Unpin()
        {
            // The IsAllocated check lets Unpin be called more than once.
            if (m_handle.IsAllocated)
                m_handle.Free();
        }
    }
}
