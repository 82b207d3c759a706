/*
 * Describes a named parameter and the type a Set value is converted to; all three flags default to
 * true.
 */
using System;

namespace norlania.server.commands
{
    public class CommandParameterDescription
    {
        public string ParameterName { get; set; }
        public CommandParams id;
        public Type ArgType;
        public bool CanGet = true;
        public bool CanSet = true;
        public bool RemoteP = true;

        public CommandParameterDescription() { }
    }
}
