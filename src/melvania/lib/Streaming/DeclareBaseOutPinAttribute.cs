/*
 * Names an output pin on a filter class; the attribute may be repeated and is inherited by
 * subclasses.
 */
using System;

namespace melvania.lib.Streaming
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class DeclareBaseOutPinAttribute : Attribute
    {
        public DeclareBaseOutPinAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
