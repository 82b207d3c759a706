/*
 * Describes one registered command: its name, kind, processing flags, the CommandID it maps to and
 * how many space-separated words a full input line must hold. The constructor derives the ID from
 * the name and the word count from the kind, so the count a caller passes only matters for Action
 * commands.
 */
using System;

namespace norlania.server.commands
{
    public class CommandDescription
    {
        public string Name { get; set; }
        public CommandType cmdType { get; set; }
        public bool RequiresLocalProcessing { get; set; }
        public bool RequiresServerProcessing { get; set; }
        public CommandID CommandID { get; set; }
        public int TokensCount;
        public CommandDescription(string _name, CommandType _cmdT, bool _local, bool _remote, int _pcount = 1)

        {
            Name = _name;
            cmdType = _cmdT;
            RequiresLocalProcessing = _local;
            RequiresServerProcessing = _remote;
            // Case-insensitive name match, e.g. "getstate" gives GetState; a name with no matching
            // member becomes Unknown.
            var ok = Enum.TryParse(_name, true, out CommandID myCommandid);
            if(!ok)
            {
                myCommandid = CommandID.Unknown;
            }
            this.CommandID = myCommandid;
            // Set always needs three words (set name value) and Get two (get name), whatever count
            // the caller passed.
            if(_cmdT == CommandType.Set)
            {
                TokensCount = 3;
            }
            else if(_cmdT == CommandType.Get)
            {
                TokensCount = 2;
            }
            else
            {
                TokensCount = _pcount;
            }
        }
    }
}
