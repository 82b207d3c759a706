/*
 * Event data pairing a zero-mark index with a flag telling whether the search was cancelled.
 */
using System;

namespace BsEvScanApi
{
    public class EVZeroMarkFoundArgs : EventArgs
    {
        public double Idx;
        public bool Cancelled;

        public EVZeroMarkFoundArgs(double _idx, bool _cancelled)
        {
            Idx = _idx;
            Cancelled = _cancelled;
        }
    }
}
