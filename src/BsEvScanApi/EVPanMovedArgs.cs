/*
 * Event data carrying one pan position, given at construction.
 */
using System;

namespace BsEvScanApi
{
    public class EVPanMovedArgs : EventArgs
    {
        public double Pos;

        public EVPanMovedArgs(double _pos)
        {
            Pos = _pos;
        }
    }
}
