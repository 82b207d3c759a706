/*
 * Event data carrying one progress count, given at construction.
 */
using System;

namespace BsEvScanApi
{
    public class EVScanProgressArgs : EventArgs
    {
        public int Done;

        public EVScanProgressArgs(int _done)
        {
            Done = _done;
        }
    }
}
