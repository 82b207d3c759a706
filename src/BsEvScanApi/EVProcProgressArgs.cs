/*
 * Event data with a settable progress count and no constructor.
 */
using System;

namespace BsEvScanApi
{
    public class EVProcProgressArgs : EventArgs
    {
        public int Done;
    }
}
