/*
 * Event data carrying a single connection flag, given when the object is constructed.
 */
using System;

namespace BsEvScanApi
{
    public class EVInstrumentConnectedArgs : EventArgs
    {
        public bool bConnected;

        public EVInstrumentConnectedArgs(bool _connected)
        {
            bConnected = _connected;
        }
    }
}
