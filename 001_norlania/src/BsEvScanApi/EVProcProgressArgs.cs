using System;

namespace BsEvScanApi
{
    public class EVProcProgressArgs : EventArgs
    {
        public int Done;

        public EVProcProgressArgs(int _done)
        {
            Done = _done;
        }
    }
}
