/*
 * Event data carrying one camera status, set at construction; SPHScanner reports OK or HW_ERROR
 * this way when a photo series ends.
 */
using System;

namespace BsEvScanApi
{
    public class EVCameraStatusArgs : EventArgs
    {
        public enum statusType
        {
            OK,
            PowerOff,
            FW_ERROR,
            FW_OK,
            HW_ERROR
        }

        public statusType Status;

        public EVCameraStatusArgs(statusType _status)
        {
            Status = _status;
        }
    }
}
