/*
 * Pools PacketSample buffers in stacks keyed by word count, so Alloc can reuse a freed buffer of
 * the same size instead of building a new one. Every pool access is locked on the dictionary. Free
 * files a sample under sample.Count, so a later reuse needs Count to equal the words asked of
 * Alloc. Cleanup unpins each pooled sample and empties the pool, and Init simply runs it.
 */
using System.Collections.Generic;
using melvania.lib.Streaming;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// Pool of the pinned word buffers behind PacketSample, reused by size.
    /// </summary>
    public static class Memory
    {
        static readonly Dictionary<int, Stack<PacketSample>> s_free = new Dictionary<int, Stack<PacketSample>>();

        public static void Init()
        {
            Cleanup();
        }

        public static PacketSample Alloc(int words)
        {
            lock (s_free)
            {
                Stack<PacketSample> st;
                if (s_free.TryGetValue(words, out st) && st.Count > 0)
                {
                    var s = st.Pop();
                    // A reused sample starts again with an empty payload.
                    s.PayLoadCountQuads = 0;
                    return s;
                }
            }
            return new PacketSample(words);
        }

        public static void Free(PacketSample sample)
        {
            lock (s_free)
            {
                Stack<PacketSample> st;
                if (!s_free.TryGetValue(sample.Count, out st))
                    s_free[sample.Count] = st = new Stack<PacketSample>();
                st.Push(sample);
            }
        }

        /// <summary>
        /// Unpins and forgets the pooled buffers.
        /// </summary>
        public static void Cleanup()
        {
            lock (s_free)
            {
                foreach (var st in s_free.Values)
                    foreach (var s in st)
                        s.Unpin();
                s_free.Clear();
            }
        }
    }
}
