/*
 * Gives a filter a bounded queue that an upstream output pin fills through Receive and the filter
 * drains through TryTake. A null sample carries end of stream through the same queue, so it
 * arrives after every sample queued before it. Close ends adding, and Flush releases whatever is
 * still queued.
 */
using System;
using System.Collections.Concurrent;
using melvania.lib.StreamFormats;

namespace melvania.lib.Streaming
{
    /// <summary>
    /// Bounded input queue of a filter; a null entry marks the end of the stream.
    /// </summary>
    public class PacketInputPin : IPin
    {
        readonly BlockingCollection<PacketSample> m_queue;

        public PacketInputPin(BasePacketFilter owner, string name, int queueDepth)
        {
            Owner = owner;
            Name = name;
            // A depth of zero or less still gives a capacity of one.
            m_queue = new BlockingCollection<PacketSample>(Math.Max(1, queueDepth));
        }

        public BasePacketFilter Owner { get; private set; }
        public string Name { get; private set; }
        public StreamFormatDescriptor Format { get; internal set; }
        public int PacketSize { get; internal set; }

        /// <summary>
        /// Blocks while the queue is full; drops the sample once the owner has stopped.
        /// </summary>
        public void Receive(PacketSample sample)
        {
            try
            {
                // The 100 ms TryAdd timeout lets the loop see Owner.Stopped instead of blocking
                // forever on a full queue; after Close, TryAdd throws and the loop ends too.
                while (!Owner.Stopped)
                    if (m_queue.TryAdd(sample, 100))
                        return;
            }
            catch (InvalidOperationException)
            {
            }
            if (sample != null)
                sample.Release();
        }

        public void ReceiveEndOfStream()
        {
            Receive(null);
        }

        internal bool TryTake(out PacketSample sample, int timeoutMs)
        {
            return m_queue.TryTake(out sample, timeoutMs);
        }

        internal void Close()
        {
            m_queue.CompleteAdding();
        }

        internal void Flush()
        {
            PacketSample s;
            while (m_queue.TryTake(out s))
                if (s != null)
                    s.Release();
        }
    }
}
