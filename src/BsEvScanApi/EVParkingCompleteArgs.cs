/*
 * Event data carrying one parking success flag, fixed at construction.
 */
using System;

namespace BsEvScanApi
{
    public class EVParkingCompleteArgs : EventArgs
    {
        public bool bOk;

        public EVParkingCompleteArgs(bool _ok)
        {
            bOk = _ok;
        }
    }
}
