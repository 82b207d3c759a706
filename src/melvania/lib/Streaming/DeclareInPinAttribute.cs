/*
 * Declares an input pin on a filter class by name, pin type and queue depth, as EmptyTerminator
 * does with depth 50. It may be repeated and is inherited.
 */
using System;

namespace melvania.lib.Streaming
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class DeclareInPinAttribute : Attribute
    {
        public DeclareInPinAttribute(string name, Type pinType, int queueDepth)
        {
            Name = name;
            PinType = pinType;
            QueueDepth = queueDepth;
        }

        public string Name { get; private set; }
        public Type PinType { get; private set; }
        public int QueueDepth { get; private set; }
    }
}
