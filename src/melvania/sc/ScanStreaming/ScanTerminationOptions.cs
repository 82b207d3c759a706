/*
 * Bit flags that combine. For example, HitCount | CheckTime is 6.
 */
using System;

namespace melvania.sc.ScanStreaming
{
    [Flags]
    public enum ScanTerminationOptions
    {
        Communication = 0x1,
        HitCount = 0x2,
        CheckTime = 0x4,
        CheckSpeed = 0x8
    }
}
