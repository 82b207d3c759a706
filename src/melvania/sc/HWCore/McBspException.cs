/*
 * An Exception subclass that only passes its message to the base.
 */
using System;

namespace melvania.sc.HWCore
{
    public class McBspException : Exception
    {
        public McBspException(string message) : base(message)
        {
        }
    }
}
