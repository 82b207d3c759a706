using System;

namespace BsProcApi2D
{
    /// <summary>
    /// Notifications of the 2D processing of scans.
    /// </summary>
    public static class ProcessC3D2D
    {
        public static event EventHandler OnProgress;

        public static event EventHandler OnProcPreviewEnd;
    }
}
