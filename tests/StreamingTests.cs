/*
 * Drives the fast scan chain segment with hand-made packets and checks the records it writes. It
 * also checks how the segment ends on a stop request or a writer failure, the numbering rules of
 * record types, and TimedFunction. Head plays the chain's source: Send copies words into a
 * delivery buffer of its output pin and delivers it. Chain gives that pin the C5 record format,
 * then builds, connects and starts a segment writing into a ListRecFile. That record file keeps
 * each record as an int array, or throws when Fail is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using melvania.lib.Streaming;
using melvania.lib.StreamFormats;
using melvania.sc.ScanStreaming;
using Xunit;

public class StreamingTests
{
    class Head : IFilterChain
    {
        public BaseOutputPin OutputPin { get; } = new BaseOutputPin("OUT") { PacketSize = 1024 };
        public void AddFilter(BasePacketFilter f) { }

        public void Send(int[] w)
        {
            var s = (PacketSample)OutputPin.GetDeliveryBuffer();
            Marshal.Copy(w, 0, s.GetIntPtrBuf(), w.Length);
            // The count is in 32-bit words; one turn from Raw gives 20.
            s.PayLoadCountQuads = (uint)w.Length;
            OutputPin.Deliver(s);
        }
    }

    internal class Updater : IUpdater
    {
        public void SetProgressHandler(IProgressUpdateFilter f) { }
    }

    internal class ListRecFile : IRecFile
    {
        public readonly List<int[]> Records = new List<int[]>();
        /// <summary>
        /// When set, AddRaw throws an IOException, which exercises the path for a failing writer.
        /// </summary>
        public bool Fail;
        public string FileName => null;
        public void AddComment(string c) { }
        public void AddComment(string n, byte[] c) { }
        public void Close() { }

        public void AddRaw(IntPtr data, int bytes)
        {
            if (Fail)
                throw new System.IO.IOException("peer gone");
            var w = new int[bytes / 4];
            Marshal.Copy(data, w, 0, w.Length);
            // The lock guards the list, because records are added while the chain runs and the
            // test may be reading the list.
            lock (Records)
                Records.Add(w);
        }
    }

    // One mirror turn of 4 points in the emulation raw format.
    static int[] Raw(int turn)
    {
        // Four header words come first, then four points of four words each, 20 words in all. The
        // first word of point i is turn × 10 + i, so turn 2 starts its points at 20.
        var w = new List<int> { turn * 1000, 0, 100, 0x400000 };
        for (int i = 0; i < 4; i++)
            w.AddRange(new[] { turn * 10 + i, 0x2000000 * (i + 1), 500, 1000000 });
        return w.ToArray();
    }

    internal static FastScanChainSegment Chain(IFilterChain head, ListRecFile rf, double[][] areas = null)
    {
        head.OutputPin.Format = new RecordStreamDescriptorV2();
        ((RecordStreamDescriptorV2)head.OutputPin.Format).Records["C5"] =
            new C5RecordV2Descriptor { RecordType = (int)RecType.T_C5Section, getTimeMarkerFactor = 392 };
        var pars = new ScanRecordParams
        {
            rFile = rf,
            rType = RecTypes.WorkPrecomputed(0),
            SlowProcess = new C7ProcBuffersV2(1),
            areas = areas,
            ScanTermination = ScanTerminationOptions.HitCount,
            _encData = new EncoderData { EncPan = 1000, EncMirror = 2000 }
        };
        // The segment is already built, connected and started when Chain returns, so packets can
        // be sent right away.
        var seg = new FastScanChainSegment(head, pars, new Updater());
        seg.BuildChainComponents();
        seg.Connect();
        seg.Start();
        return seg;
    }

    [Fact]
    public void PacketsPassFastScanFilterIntoRecordFileInOrderThenEndOfStream()
    {
        var head = new Head();
        var rf = new ListRecFile();
        var seg = Chain(head, rf);
        for (int t = 0; t < 3; t++)
            head.Send(Raw(t));
        head.OutputPin.DeliverEndOfStream();
        Assert.True(seg.WaitForEndOfStream(5000));
        seg.Stop();

        Assert.Equal(3, rf.Records.Count);
        for (int t = 0; t < 3; t++)
        {
            var r = rf.Records[t];
            // The second word is the byte count after the first two words, as in Section.
            Assert.Equal(new[] { 500, (r.Length - 2) * 4, 204, 2000, 1000, 392 }, r.Take(6));
            Assert.Equal(new[] { 204, 48 + 64, 0x50525553, 0x4D454F48 }, r.Skip(6).Take(4));
            Assert.Equal(t, r[18]); // coil number
            Assert.Equal(t * 10, r[20]); // azimuth of the first point
        }
        // Reaching the end of stream without a stop request leaves StopRequested false.
        Assert.False(seg.StopRequested);
    }

    [Fact]
    public void StopRequestOrWriterFailureEndsRecordingButEndOfStreamPasses()
    {
        var head = new Head();
        var rf = new ListRecFile();
        var seg = Chain(head, rf);
        head.Send(Raw(0));
        // Waiting for the first record places the stop request between the two packets.
        SpinWait.SpinUntil(() => rf.Records.Count == 1, 5000);
        seg.FastScanFilter.SetStopRequest();
        head.Send(Raw(1));
        head.OutputPin.DeliverEndOfStream();
        Assert.True(seg.WaitForEndOfStream(5000));
        Assert.True(seg.StopRequested);
        // The second turn is dropped, yet the end of stream still completes the segment.
        Assert.Single(rf.Records);
        seg.Stop();

        head = new Head();
        rf = new ListRecFile { Fail = true };
        seg = Chain(head, rf);
        head.Send(Raw(0));
        head.Send(Raw(1));
        head.OutputPin.DeliverEndOfStream();
        Assert.True(seg.WaitForEndOfStream(5000));
        Assert.True(seg.StopRequested);
        seg.Stop();
    }

    [Fact]
    public void TagRulesKeepWorkAndCalibrationApart()
    {
        for (int p = 0; p < 10; p++)
        {
            foreach (var work in new[] { RecTypes.WorkTypeMFC(p), RecTypes.WorkPrecomputed(p) })
            {
                // Work tags end in 4, lie outside the calibration hundreds, and carry p in their
                // tens digit. For example, p = 3 gives a tens digit of 3, since tag % 100 / 10
                // picks that digit out.
                Assert.Equal(4, (int)work % 10);
                Assert.NotEqual((int)hwParamGroup.CALIBRATIONS, (int)work / 100);
                Assert.Equal(p, (int)work % 100 / 10);
            }
            foreach (var start in new[] { true, false })
                foreach (var c in new[] { RecTypes.CalibTypeMFC(p, start), RecTypes.CalibTypePrecomputed(p, start) })
                    for (int i = -1; i <= 0; i++)
                    {
                        // Each calibration tag and the tag one below it stay in the calibration
                        // hundreds and never end in 4, so they cannot match the work rule.
                        int tag = (int)(c + i);
                        Assert.Equal((int)hwParamGroup.CALIBRATIONS, tag / 100);
                        Assert.NotEqual(4, tag % 10);
                    }
        }
    }

    [Fact]
    public void TimedFunctionTimesOutAndRefusesCallsWhileTheLateOneRuns()
    {
        var release = new ManualResetEventSlim();
        int calls = 0, timeouts = 0;
        Exception err = null;
        // The callback counts each call and throws when given an argument. Otherwise it blocks
        // until release is set, which forces the 100 ms timeout.
        var tf = new TimedFunction(a => { calls++; if (a != null) throw new InvalidOperationException(); release.Wait(); },
            100, e => err = e, () => timeouts++);
        Assert.False(tf.Run(null, "t"));
        // While the timed-out call is still blocked, a new Run is refused without calling the
        // callback or counting another timeout.
        Assert.False(tf.Run(null, "t"));
        Assert.Equal(1, calls);
        Assert.Equal(1, timeouts);
        release.Set();
        // Run is retried until the released call has finished and the throwing call has reported
        // its exception to the error handler.
        SpinWait.SpinUntil(() => tf.Run(1, "t") == false && err != null, 2000);
        Assert.IsType<InvalidOperationException>(err);
        tf.Close();
    }
}
