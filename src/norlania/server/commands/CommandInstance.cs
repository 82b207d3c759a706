/*
 * Holds what parsing one input line produced: the command and its description, the raw text, and
 * either one plain argument or a Get/Set parameter.
 */
using System;

namespace norlania.server.commands
{
    public class CommandInstance
    {
        public CommandID id;
        public CommandDescription description;
        public int tokensCount;
        public CommandParameterInstance Parameter;
        public Object argument;
        public string inputString;
    }
    public class CommandParameterInstance
    {
        public CommandParameterDescription ParameterDescr;
        public string ArgString;
        public Object ArgValue;
    }
}
