/*
 * Turns one line of text into a CommandInstance by checking its words against tables of registered
 * commands and parameters. The constructor registers a base set and the Init methods add more;
 * each name may be registered only once, because Dictionary.Add throws on a repeated key.
 * ParseCommand splits the input on spaces and looks up the first word as a command. It then checks
 * the word count, and for Get and Set resolves the second word as a parameter; for Set it also
 * converts the third word to that parameter's type. HelpCommands and HelpParameters list whatever
 * is currently registered.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace norlania.server.commands
{
    public class CommandParser
    {
        private Dictionary<CommandID, CommandDescription> m_Commands;
        private Dictionary<CommandParams, CommandParameterDescription> m_Parameters;
        /// <summary>
        /// Only the space character separates words, so a tab stays inside a word.
        /// </summary>
        char[] wordSeparators = new char[] { ' ' };
        
        public CommandParser()
        {
            m_Parameters = new Dictionary<CommandParams, CommandParameterDescription>();
            AddParameter("emulation", typeof(bool));
            AddParameter("scanname", typeof(string));
            AddParameter("ScannerId", typeof(int));
            AddParameter("Scanfolder", typeof(string));
            AddParameter("Workfolder", typeof(string));
            AddParameter("rprpath", typeof(string));

            m_Commands = new Dictionary<CommandID, CommandDescription>();
            AddCommand("getstate");
            AddCommand("stop");
            AddCommand("exit");
            // Set and Get are added directly because AddCommand registers only Action commands;
            // CommandDescription replaces the counts 2 and 3 passed here with 3 for Set and 2 for
            // Get.
            m_Commands.Add(CommandID.Set, new CommandDescription("Set", CommandType.Set, false, true, 2));
            m_Commands.Add(CommandID.Get, new CommandDescription("Get", CommandType.Get, false, true, 3));
        }
        public void InitUDPTCPParameters()
        {
            // The type given here decides how a Set value is converted, e.g. decimation to an
            // unsigned integer and azimuthspeed to a double.
            AddParameter("decimation", typeof(UInt32));
            AddParameter("mirrorspeed", typeof(UInt32));
            AddParameter("azimuthspeed", typeof(double));
            AddParameter("minintensity", typeof(double));
            AddParameter("configuration", typeof(string));
            AddParameter("parkingposition", typeof(double));
            AddParameter ("hdens", typeof (double));
            AddParameter ("vdens", typeof (double));

            
        }
        public void InitUDPTCPCommands()
        {
            AddCommand("start");
            AddCommand("help");
            // InitServerCommands also registers Park, so running both methods on one parser throws
            // on the repeated key.
            AddCommand ("park");
        }
        public void InitTCPCommands()
        {
            AddCommand("scan");
            // A count of 2 means the command takes exactly one argument word.
            AddCommand("waitall", 2);
            AddCommand("waitany", 2);
            AddCommand("setrpr", 2);
            AddCommand("interfaceversion");  
        }
        public void InitServerParameters()
        {
            AddParameter("ScanAreas", typeof(string));
        }
        public void InitServerCommands()
        {
             // Mixed-case names are accepted because AddCommand matches names case-insensitively;
             // Scan is also registered by InitTCPCommands, so only one of the two may run on a
             // parser.
             AddCommand("Scan");
            AddCommand("ScanRegion", 2);
             AddCommand("Park");
            AddCommand("loadrpr", 2);
            AddCommand("connect");
            AddCommand("disconnect");
            AddCommand("LocateIndex");
            AddCommand("report");  
            AddCommand("abort");
        }
        /// <summary>
        /// Any exception thrown while parsing, such as indexing words on empty input or a Set value
        /// the converter rejects, comes back as false with a null command and the exception text in
        /// _msg.
        /// </summary>
        public bool ParseCommand(string _input, out CommandInstance _cmd, out string _msg)
        {
            try
            {
                return _ParseCommand(_input, out _cmd, out _msg);
            }
            catch (Exception e)
            {
                _cmd = null;
                _msg = String.Format("Exception in ParseCommand: {0}", e);
                return false;
            }
        }
        private bool _ParseCommand(string _input,out CommandInstance _cmd,out string _msg)
        {
            _cmd = null;
            _msg = "";
            // Runs of spaces collapse, so an empty or all-space input leaves no words, and
            // words[0] throws; ParseCommand catches that.
            string[] words = _input.Split(wordSeparators,StringSplitOptions.RemoveEmptyEntries);
            // Enum.TryParse also accepts numeric text, e.g. "3" gives Start, while "99" parses but
            // matches no registered command and fails at the next check.
            bool ok = Enum.TryParse(words[0], true, out CommandID myCommandid);
            if (!ok)
            {
                _msg = "Unknown command";
                return false;
            }
            // A valid name that no Init method registered ends here, e.g. scan on a parser on
            // which only the constructor ran.
            if (!m_Commands.TryGetValue (myCommandid, out CommandDescription myCommandDescription)) {
                _msg = String.Format ("Internal Error: command {0} not found", myCommandid);
                return false;
            }
            _cmd = new CommandInstance();
            _cmd.id = myCommandid;
            _cmd.description = myCommandDescription;
            _cmd.inputString = _input;
            // handle commands without arguments
            if (myCommandDescription.TokensCount == 1)
            {
                // E.g. "stop now" fails and the message names "now".
                if (words.Length == 1)
                {
                    return true;
                }
                else
                {
                    _msg = String.Format("Unexpected characters after command {0}: {1}", myCommandid, words[1]);
                    return false;
                }
            }
            // handleo commands with one argument
            if (myCommandDescription.TokensCount == 2)
            {
                // Exactly two words are required; only Get carries on past this block, to look up
                // its parameter.
                if (words.Length != 2)
                {
                    _msg = String.Format("Required argument for command {0} not supplied", myCommandid);
                    return false;
                }
                _cmd.argument = words[1];
                if (myCommandDescription.CommandID != CommandID.Get)
                {
                    return true;
                }
            }

            if(myCommandDescription.CommandID == CommandID.Get || myCommandDescription.CommandID == CommandID.Set)
            {
                CommandParameterInstance instance = null;
                // For get and set, words[1] is the parameter name.
                var okPar = GetParameter(ref _msg, words, out instance);
                // Stored even when the lookup fails: an unrecognized name keeps its text in
                // ParameterDescr, while a known but unregistered one leaves ParameterDescr null.
                _cmd.Parameter = instance;
                if (myCommandDescription.CommandID == CommandID.Get)
                {
                    if(myCommandDescription.TokensCount > 2)
                    {
                        _msg = String.Format("Error: extra input after get command {0}", words[2]);
                        return false;
                    }
                    if(!okPar)
                    {
                        return false;
                    }
                    return true;
                }
                // For Set, a failed lookup stops here with GetParameter's message.
                if (!okPar)
                    return false;
            }
            else
            {
                _cmd.argument = words[1];
            }

            // command with two arguments (set param value, such as set decimaiton 5.000)
            if (myCommandDescription.TokensCount == 3)
            {
                // E.g. "set decimation" fails here. A bare "set" never gets this far, because
                // GetParameter reads words[1] and throws.
                if (words.Length < 3)
                {
                    _msg = String.Format("Required argument for command {0} {1} not supplied", myCommandid, words[1]);
                    return false;
                }
                // Four or more words skip this block and return false at the end, with _msg still
                // empty.
                if(words.Length == 3  && myCommandDescription.CommandID == CommandID.Set)
                {
                    // Parameter and its description are set here; a failed lookup returned above.
                    _cmd.Parameter.ArgString = words[2];
                    if (_cmd.Parameter.ParameterDescr.ArgType != null)
                    {
                        // TypeDescriptor picks a converter for the registered type and
                        // InvariantCulture fixes the format, so "set azimuthspeed 2.5" gives 2.5
                        // on any locale; text that the converter cannot parse throws.
                        var converter = System.ComponentModel.TypeDescriptor.GetConverter(_cmd.Parameter.ParameterDescr.ArgType);
                        var value = converter.ConvertFromString(null, CultureInfo.InvariantCulture, words[2]);
                        if (_cmd.Parameter.ParameterDescr.ArgType.Equals (typeof (string))) {
                            // Quote characters are removed from string values, so "abc" in quotes
                            // becomes abc; because words split on spaces, a value still cannot
                            // contain a space.
                            value = ((string)value).Replace ("\"", "");
                        }

                        _cmd.Parameter.ArgValue = value;
                        return true;
                    }
                    // A parameter registered with no type cannot take a value, so Set fails here.
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// A name that is not a CommandParams member gets the default id Unknown and is not stored.
        /// ParameterName is set after Add, but the stored entry is this same object, so
        /// HelpParameters still shows the caller's spelling in lowercase.
        /// </summary>
        public void AddParameter(string _name,  Type _type = null)
        {
            bool ok = Enum.TryParse(_name, true, out CommandParams param);
            CommandParameterDescription descr = new CommandParameterDescription() {
                id = param
            };
            if (_type != null)
            {
                descr.ArgType = _type;
            }
            if (ok)
            {
                m_Parameters.Add(param, descr);
            }
            descr.ParameterName = _name;
        }
        /// <summary>
        /// Registers an Action command; _tokensCount is the total word count, so 2 means one argument.
        /// </summary>
        void AddCommand(string _name, int _tokensCount = 1)
        {
            bool ok = Enum.TryParse(_name, true, out CommandID cmd);
            // A name with no matching CommandID member is skipped without any error.
            if (ok)
            {                
                m_Commands.Add(cmd, new CommandDescription(_name, CommandType.Action, false, true, _tokensCount));
            }
        }
        /// <summary>
        /// Resolves words[1] to a parameter instance. It returns false with a message when the name
        /// is not a CommandParams member, or when it is one but was never registered on this
        /// parser.
        /// </summary>
        bool GetParameter(ref string _msg, string[] words, out CommandParameterInstance _param)
        {
            _param = new CommandParameterInstance();
            bool ok = Enum.TryParse(words[1], true, out CommandParams theParameter);
            CommandParameterDescription myParameterDescription;
            if (!ok)
            {
                myParameterDescription = new CommandParameterDescription() { id = CommandParams.Unknown };
                myParameterDescription.ParameterName = words[1];
                _param.ParameterDescr = myParameterDescription;
                _msg = String.Format("Unknown parameter {0}", words[1]);
                return false;
            }
            if (!m_Parameters.TryGetValue(theParameter, out myParameterDescription))
            {
                _msg = String.Format("Internal Error: parameter {0} not found", theParameter);
                return false;
            }
            _param.ParameterDescr = myParameterDescription;
            return true;
        }
        public string HelpCommands()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Commands:");
            // Names come out lowercased, one per line, in the dictionary's enumeration order.
            foreach (CommandDescription value in this.m_Commands.Values)
            {
                sb.AppendLine(value.Name.ToLower());
            }
            return sb.ToString();
        }
        public string HelpParameters()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Parameters:");
            foreach (var value in this.m_Parameters.Values)
            {
                // The line ends with "\n" written directly, while the header line uses AppendLine
                // and so ends with Environment.NewLine.
                sb.AppendFormat("{0} get={1} set={2}\n", value.ParameterName.ToLower(), value.CanGet, value.CanSet);
            }
            return sb.ToString();
        }
        public CommandParameterDescription GetParameterDescription(CommandParams cp)
        {
            // The indexer throws KeyNotFoundException for a parameter not registered on this
            // parser.
            return m_Parameters[cp];
        }
    }
}
