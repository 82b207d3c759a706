/*
 * Event data with no fields of its own beyond EventArgs.
 */
using System;

namespace BsEvScanApi
{
    public class EVHWInitArgs : EventArgs
    {
    }
}
