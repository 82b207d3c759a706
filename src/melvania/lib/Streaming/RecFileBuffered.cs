using System;
using System.IO;
using System.Runtime.InteropServices;
using melvania.sc.ScanStreaming;

namespace melvania.lib.Streaming
{
    /// <summary>
    /// Record file that collects whole records (int32 type, int32 payload length, payload padded
    /// to 4 bytes) in a buffer of BufSize bytes and hands it to WriteBuf when it fills and on close.
    /// </summary>
    public abstract class RecFileBuffered : IRecFile
    {
        protected object m_lock;
        byte[] m_buffer;
        int m_used;
        bool m_closed;
        long m_records;
        long m_bytes;

        protected RecFileBuffered()
        {
            m_lock = new object();
        }

        public virtual int BufSize
        {
            get { return 65536; }
        }

        public virtual string FileName { get; protected set; }

        protected byte[] Buffer
        {
            get { return m_buffer ?? (m_buffer = new byte[BufSize]); }
        }

        public virtual void PrintStatistics(TextWriter tw)
        {
            tw.WriteLine("Record file {0}: {1} records, {2} bytes", FileName, m_records, m_bytes);
        }

        protected virtual void WriteBuf(int bytes)
        {
        }

        void Flush()
        {
            if (m_used > 0)
                WriteBuf(m_used);
            m_used = 0;
        }

        void Append(byte[] src, int offset, int count)
        {
            var buf = Buffer;
            while (count > 0)
            {
                if (m_used == buf.Length)
                    Flush();
                int n = Math.Min(count, buf.Length - m_used);
                Array.Copy(src, offset, buf, m_used, n);
                m_used += n;
                offset += n;
                count -= n;
            }
        }

        void AppendRecord(int type, byte[] payload, int len)
        {
            lock (m_lock)
            {
                WaitForEnd();
                var head = new byte[8];
                BitConverter.GetBytes(type).CopyTo(head, 0);
                BitConverter.GetBytes(len).CopyTo(head, 4);
                Append(head, 0, 8);
                Append(payload, 0, len);
                Append(new byte[3], 0, (4 - (len & 3)) & 3);
                m_records++;
                m_bytes += 8 + len;
            }
        }

        public virtual void Add(RecType ty, IntPtr data, int len)
        {
            var payload = new byte[len];
            Marshal.Copy(data, payload, 0, len);
            AppendRecord((int)ty, payload, len);
        }

        /// <summary>
        /// Comment record: the low byte of each char of name, then the comment bytes.
        /// </summary>
        public virtual void AddComment(string name, byte[] comment)
        {
            var payload = new byte[name.Length + comment.Length];
            for (int i = 0; i < name.Length; i++)
                payload[i] = (byte)name[i];
            comment.CopyTo(payload, name.Length);
            AppendRecord((int)RecType.T_Comment, payload, payload.Length);
        }

        public virtual void AddComment(string s)
        {
            AddComment(s, new byte[0]);
        }

        /// <summary>
        /// data holds whole records; a coil record is cut by WriteCoil.
        /// </summary>
        public virtual void AddRaw(IntPtr data, int bytes)
        {
            if (Marshal.ReadInt32(data) == (int)RecType.T_CoilValue)
            {
                WriteCoil(data);
                return;
            }
            var raw = new byte[bytes];
            Marshal.Copy(data, raw, 0, bytes);
            lock (m_lock)
            {
                WaitForEnd();
                Append(raw, 0, bytes);
                m_records++;
                m_bytes += bytes;
            }
        }

        /// <summary>
        /// Writes the points of the coil record rec that lie in the 45..315 degree mirror band, as
        /// coil records that fit the buffer.
        /// </summary>
        protected unsafe void WriteCoil(IntPtr rec)
        {
            int* coil = (int*)rec + 2;
            int npts = coil[(int)FastScanFilter.Coilheader.PointsCount];
            var outBuf = new int[FastScanFilter.CoilHeaderLength + 4 * npts];
            fixed (int* o = outBuf)
            {
                int imax, p;
                if (FastScanFilter.FilterPointsByAngle(coil, o, out imax, out p))
                    return;
                int limpts = Math.Max(1, (BufSize - 8 - 4 * FastScanFilter.CoilHeaderLength) / 16);
                int np;
                while ((np = FastScanFilter.FormatNextCoil(coil, o, imax, limpts, 1, ref p)) > 0)
                    Add(RecType.T_CoilValue, (IntPtr)o, 4 * FastScanFilter.CoilHeaderLength + 16 * np);
            }
        }

        protected virtual void WaitForEnd()
        {
        }

        /// <summary>
        /// Writes what the buffer holds.
        /// </summary>
        public virtual void DoClose()
        {
            lock (m_lock)
                Flush();
        }

        public virtual bool Closed()
        {
            return m_closed;
        }

        /// <summary>
        /// Closes once; a peer or disk that has gone is logged, not thrown.
        /// </summary>
        public void Close()
        {
            lock (m_lock)
            {
                if (m_closed)
                    return;
                m_closed = true;
            }
            try
            {
                DoClose();
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                melvania.lib.HWEnv.HWEnv.WriteLine("Closing record file {0}: {1}", FileName, e.Message);
            }
        }
    }
}
