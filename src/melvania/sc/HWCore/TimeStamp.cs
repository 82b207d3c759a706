using System;
using System.Threading;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// A moment the hardware will be ready at; Wait blocks until then.
    /// </summary>
    public class TimeStamp
    {
        public static readonly TimeStamp Zero = new TimeStamp(DateTime.MinValue);

        public readonly DateTime Time;

        public TimeStamp(DateTime time)
        {
            Time = time;
        }

        public void Wait()
        {
            TimeSpan left = Time - DateTime.Now;
            if (left > TimeSpan.Zero)
                Thread.Sleep(left);
        }
    }
}
