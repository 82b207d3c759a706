/*
 * The constructor reads every record of the file and keeps those whose type has units digit 2 and
 * that are at least the 4-word head long. It grows the packet size to the largest kept record and
 * sets the stream format. Start runs Run on a background thread. Run delivers the records paced by
 * their time stamps and repeats the list with shifted time and azimuth until Stop. It always ends
 * with end of stream. Stop signals the event and joins the thread for up to 2000.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using melvania.lib.HWEnv;
using melvania.lib.Streaming;
using melvania.lib.StreamFormats;
using melvania.sc.HWCore;

namespace melvania.sc.ScanStreaming
{
    /// <summary>
    /// Replays the raw records (tag units digit 2) of a .c3d record file as the device stream,
    /// paced by their 250 MHz time stamps, looping with continued time and azimuth until Stop.
    /// </summary>
    public class FileReplayStreamHelper : StreamScanHelper
    {
        const double Clock = 250e6;
        /// <summary>
        /// Words 0 and 1 hold the time stamp. After the head come groups of 4 words, and the first
        /// word of each group is the azimuth.
        /// </summary>
        const int Head = 4;

        readonly List<int[]> m_recs = new List<int[]>();
        readonly ManualResetEventSlim m_stop = new ManualResetEventSlim(false);
        Thread m_thread;

        public FileReplayStreamHelper(string path)
        {
            int type;
            byte[] payload;
            using (var rd = new C3DRecordReader(path))
            {
                while (rd.Next(out type, out payload))
                {
                    // Example: types 2 and 12 are kept, type 13 is skipped, and so is any payload
                    // under 16 bytes.
                    if (type % 10 != 2 || payload.Length < Head * 4)
                        continue;
                    // Trailing bytes beyond a multiple of 4 are dropped. An 18-byte payload gives
                    // 4 words.
                    var w = new int[payload.Length / 4];
                    Buffer.BlockCopy(payload, 0, w, 0, w.Length * 4);
                    m_recs.Add(w);
                    OutputPin.PacketSize = Math.Max(OutputPin.PacketSize, w.Length * 4);
                }
            }
            // Throwing here means Run always has at least one record.
            if (m_recs.Count == 0)
                throw new ApplicationException("No raw records in " + path);
            var fmt = new RecordStreamDescriptorV2();
            fmt.Records["C5"] = new C5RecordV2Descriptor { RecordType = (int)RecType.T_C5Section, getTimeMarkerFactor = 392 };
            OutputPin.Format = fmt;
        }

        public override void Start()
        {
            m_stop.Reset();
            m_thread = new Thread(Run) { IsBackground = true, Name = "FileReplay" };
            m_thread.Start();
        }

        public override void Stop()
        {
            m_stop.Set();
            var t = m_thread;
            // The join is skipped on the replay thread itself, which could not wait for its own
            // end.
            if (t != null && t != Thread.CurrentThread)
                t.Join(2000);
        }

        static long T0(int[] r)
        {
            // The low word is read as unsigned so its sign does not spill into the result.
            // Example: r[0] = -1 and r[1] = 0 give 4294967295.
            return (uint)r[0] | ((long)r[1] << 32);
        }

        void Run()
        {
            long first = T0(m_recs[0]), last = T0(m_recs[m_recs.Count - 1]);
            // Mean spacing of the records. Example: stamps 0, 100 and 200 give 100. A single
            // record uses Clock/20.
            long period = m_recs.Count > 1 ? (last - first) / (m_recs.Count - 1) : (long)Clock / 20;
            int az0 = FirstAzimuth(m_recs[0]), azEnd = LastAzimuth(m_recs[m_recs.Count - 1]);
            int npts = 0;
            foreach (var r in m_recs)
                npts += (r.Length - Head) / 4;
            // Mean azimuth step per point. Example: azimuth 0 to 900 over 10 points gives 100.
            int azStep = npts > 1 ? (azEnd - az0) / (npts - 1) : 0;
            long tOff = 0;
            int azOff = 0;
            var clock = Stopwatch.StartNew();
            HWEnv.WriteLine("FileReplay: {0} raw records", m_recs.Count);
            try
            {
                if (CommunicationModuleHelper.OnIsoStartCall != null)
                    CommunicationModuleHelper.OnIsoStartCall();
                while (!m_stop.IsSet)
                {
                    foreach (var r in m_recs)
                    {
                        long t = T0(r) + tOff;
                        // Target time in ms minus the elapsed time. Example: t - first =
                        // 500,000,000 gives 2000 ms; after 1500 ms it waits 500. A late record
                        // waits 0.
                        int wait = (int)((t - first) / Clock * 1000 - clock.ElapsedMilliseconds);
                        // Returns true once Stop sets the event. The finally still sends end of
                        // stream.
                        if (m_stop.Wait(Math.Max(0, wait)))
                            return;
                        var s = (PacketSample)OutputPin.GetDeliveryBuffer();
                        // Works on a copy, so the stored record stays unshifted for the next loop.
                        var w = (int[])r.Clone();
                        w[0] = (int)t;
                        w[1] = (int)(t >> 32);
                        // Only complete 4-word groups get the azimuth offset.
                        for (int i = Head; i + 3 < w.Length; i += 4)
                            w[i] += azOff;
                        Marshal.Copy(w, 0, s.GetIntPtrBuf(), w.Length);
                        s.PayLoadCountQuads = (uint)w.Length;
                        OutputPin.Deliver(s);
                    }
                    // The next loop begins one period after the last record. Example: first 0,
                    // last 200 and period 100 start the second loop at 300.
                    tOff += last - first + period;
                    azOff += azEnd - az0 + azStep;
                }
            }
            finally
            {
                // Runs on stop and on exceptions alike.
                if (CommunicationModuleHelper.OnIsoStopCall != null)
                    CommunicationModuleHelper.OnIsoStopCall();
                OutputPin.DeliverEndOfStream();
            }
        }

        static int FirstAzimuth(int[] r)
        {
            return r.Length > Head ? r[Head] : 0;
        }

        static int LastAzimuth(int[] r)
        {
            return r.Length > Head ? r[r.Length - 4] : 0;
        }
    }
}
