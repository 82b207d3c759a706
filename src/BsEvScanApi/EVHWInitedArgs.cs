/*
 * Event data holding one success flag, fixed at construction.
 */
using System;

namespace BsEvScanApi
{
    public class EVHWInitedArgs : EventArgs
    {
        public bool bOk;

        public EVHWInitedArgs(bool _ok)
        {
            bOk = _ok;
        }
    }
}
