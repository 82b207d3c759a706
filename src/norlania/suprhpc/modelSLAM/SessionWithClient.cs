/*
 * Runs one TCP client's command session against a shared, synchronized SLAM model. The constructor
 * prepares a command parser and logs the connection. Loop then reads text lines from the socket,
 * drops each line's first word, and hands the rest to ProcessCommandInput, which parses it and
 * dispatches by command ID under a lock on the session. Each handler answers with a 4-byte
 * unsigned status (0 success, 1 failure), and some follow it with a value or a second status. The
 * session ends on disconnect, end of stream, an Exit command or an exception that reaches Loop,
 * and the stream and client are then closed.
 */
using System;
using System.Linq;
using System.Net.Sockets;

using norlania.surphpc.ispc;

// Command processing is split off from communication
namespace norlania.suprhpc.modelSLAM
{
    using norlania.server.commands;
    using System.IO;

    /// <summary>
    /// One instance serves one connected client. Loop must run after construction, because it
    /// creates the writer and reader that every reply and the RPR upload use.
    /// </summary>
    public class SessionWithClient
    {
        /// <summary>
        /// Status words sent as uint replies: ok for success, failed for any failure.
        /// </summary>
        private const uint ok = 0u;
        private const uint failed = 1u;

        // Parent Model:
        private SurphSLAMModelSynchronized m_Model;

        /// <summary>
        /// The connection served by this session; Loop closes it when the session ends.
        /// </summary>
        public TcpClient client;

        /// <summary>
        /// Created in Loop from the network stream; every status word and returned value goes
        /// through it.
        /// </summary>
        private BinaryWriter m_CommandSenderTCP;
        /// <summary>
        /// Created in Loop and used both for command lines and, in ProcessSetRprCommand, for the
        /// raw upload, so bytes it has already buffered past a command line are still read as
        /// payload.
        /// </summary>
        private StreamReader m_CommandReceiverTCP;
        private CommandParser m_Parser;

        private TextWriter LogX
        {
            get
            {
                return this.m_Model.logX;
            }
        }

        public SessionWithClient(TcpClient tcpClient, SurphSLAMModelSynchronized model)
        {
            // Assigned first because LogX, used below, reads the model's logger.
            m_Model = model;
            m_Parser = new CommandParser();
            m_Parser.InitUDPTCPCommands();
            m_Parser.InitUDPTCPParameters();
            m_Parser.InitTCPCommands();
            client = tcpClient;
            Console.WriteLine(
                              "Connected: {0}",
                              client.Client.RemoteEndPoint
                              );
            LogX.WriteLine(
                           "Connected: {0}",
                           client.Client.RemoteEndPoint
                           );
        } // public SessionWithClient()

        /// <summary>
        /// Runs the session on the calling thread until it ends. Errors are written to the console
        /// and log but not rethrown, and the finally block closes the stream and client on every
        /// exit path.
        /// </summary>
        public void Loop()
        {
            NetworkStream networkStream = null;

            try
            {
                networkStream = client.GetStream();
                m_CommandSenderTCP = new BinaryWriter(networkStream);
                // One char per byte, so an RPR upload is read back byte for byte; command lines are UTF-8.
                m_CommandReceiverTCP = new StreamReader(networkStream, System.Text.Encoding.GetEncoding(28591));
                // Connected reflects the last socket operation, so the check after ReadLine also
                // catches a disconnect noticed during the read.
                while(client.Connected)
                {
                    string command;

                    command = m_CommandReceiverTCP.ReadLine();
                    if(!client.Connected)
                        break;

                    // ReadLine returns null at end of stream, when the client has closed its side.
                    if(command == null)
                        break;
                    // The reader turned each byte into one char. Getting those bytes back and
                    // decoding them as UTF-8 restores any non-ASCII characters in the command
                    // line.
                    command = System.Text.Encoding.UTF8.GetString(m_CommandReceiverTCP.CurrentEncoding.GetBytes(command));

                    if(String.IsNullOrEmpty(command))
                        continue;

                    // RemoveEmptyEntries collapses runs of spaces. The first word is dropped and
                    // the rest is rejoined with single spaces, so "A  Get   VDens" becomes "Get
                    // VDens". A one-word line leaves an empty string and is skipped.
                    string[] fullCommandArr = command.Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    command = String.Join(" ", fullCommandArr.Skip(1));

                    if(String.IsNullOrWhiteSpace(command))
                        continue;

                    // GetState commands are neither printed nor logged; every other command is.
                    if(!command.Equals("GetState", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine(
                                          "Received Command {0}",
                                          command
                                          );
                        LogX.WriteLine(
                                       "Received Command {0}",
                                       command
                                       );
                    }

                    // A false result comes only from Exit and ends the loop. Every other command,
                    // even one answered with failed, keeps the session open.
                    if(!ProcessCommandInput(command))
                        break;

                } // while(client.Connected)

                Console.WriteLine(
                                  "Disconnected: {0}",
                                  client.Client.RemoteEndPoint
                                  );
                LogX.WriteLine(
                               "Disconnected: {0}",
                               client.Client.RemoteEndPoint
                               );
            }
            catch(Exception x)
            {
                Console.WriteLine(x.Message);
                LogX.WriteLine(x);
            }
            finally
            {
                if(networkStream != null)
                    networkStream.Close();
                if(client != null)
                    client.Close();
            }

        }

        /// <summary>
        /// Parses one command line and dispatches it, returning false only for Exit. The lock on
        /// the session instance serializes command handling together with its reply writes, so the
        /// status and value bytes of different commands cannot interleave.
        /// </summary>
        bool ProcessCommandInput(string _strCmd)
        {
            CommandInstance cmdIns;
            string error;
            bool bScanningStarted;

            lock(this)
            {
                // A parse error is written to the model's info log and answered with failed, and
                // the session continues.
                if(!m_Parser.ParseCommand(_strCmd, out cmdIns, out error))
                {
                    m_Model.logInf.WriteLine(error);
                    this.ReturnFailed();
                    return true;
                }

                bScanningStarted = false;

                // Send reply to SLAM_Client:
                switch(cmdIns.id)
                {
                    // Exit replies OK only after ProcessExitCommand returns, which can take until
                    // the scanner stops. Start and Scan report their start result as OK or failed.
                    // Set, Get, GetState, InterfaceVersion and SetRpr write their own replies.
                    case CommandID.Exit: ProcessExitCommand(); this.ReturnOK(); return false;
                    case CommandID.Start: bScanningStarted = ProcessStartCommand(); this.ReturnBool(bScanningStarted); return true;
                    case CommandID.Stop: ProcessStopCommand(); this.ReturnOK(); return true;
                    case CommandID.Set: ProcessSetCommand(cmdIns); return true;
                    case CommandID.Scan: bScanningStarted = ProcessScanCommand(); this.ReturnBool(bScanningStarted); return true;
                    case CommandID.Get: ProcessGetCommand(cmdIns); return true;
                    case CommandID.GetState: ProcessGetStatusCommand(); return true;
                    case CommandID.InterfaceVersion: ProcessInterfaceVersion(); return true;
                    case CommandID.SetRpr: ProcessSetRprCommand(cmdIns); return true;
                    // IDs the parser accepts but this switch does not handle are answered with
                    // failed and logged by name.
                    default:
                        this.ReturnFailed();
                        m_Model.logInf.WriteLine("Command not supported {0}", cmdIns.description.Name);
                        return true;
                }//switch
            }// lock
        }

        /// <summary>
        /// Applies one parameter value to the model and replies OK or failed. ArgValue is cast to
        /// the type each case expects. If it holds another type, the cast throws, the exception
        /// passes through ProcessCommandInput to Loop, and the session ends. Only RprPath and
        /// unsupported parameters set setSucceed to false.
        /// </summary>
        void ProcessSetCommand(CommandInstance _cmdIns)
        {
            bool setSucceed = true;
            switch(_cmdIns.Parameter.ParameterDescr.id)
            {
                case CommandParams.MirrorSpeed:
                    m_Model.Model.MobileMirrorSpeed = (uint)_cmdIns.Parameter.ArgValue;
                    break;
                case CommandParams.AzimuthSpeed:
                    m_Model.Model.MobileAzimuthSpeed = (double)_cmdIns.Parameter.ArgValue;
                    break;
                case CommandParams.MinIntensity:
                    m_Model.Model.MinIntensity = (double)_cmdIns.Parameter.ArgValue;
                    break;
                case CommandParams.configuration:
                    m_Model.Model.SetConfiguration((string)_cmdIns.Parameter.ArgValue);
                    break;
                case CommandParams.Decimation:
                    m_Model.Model.DecimationFactor = (uint)_cmdIns.Parameter.ArgValue;
                    break;
                case CommandParams.ScanFolder:
                    string ScanDir = ((string)(_cmdIns.Parameter.ArgValue));
                    m_Model.Model.SetScanDirectory(ScanDir);
                    break;
                case CommandParams.ScanName:
                    string outScanName = ((string)(_cmdIns.Parameter.ArgValue));
                    m_Model.Model.SetScanFileName(outScanName);
                    break;
                case CommandParams.WorkFolder:
                    m_Model.SetWorkFolder(((string)(_cmdIns.Parameter.ArgValue)));
                    break;
                case CommandParams.VDens:
                    m_Model.Model.VDens = (double)_cmdIns.Parameter.ArgValue;
                    break;
                case CommandParams.HDens:
                    m_Model.Model.HDens = (double)_cmdIns.Parameter.ArgValue;
                    break;
                // Loading the RPR from a path is the only setter whose result decides the reply.
                case CommandParams.RprPath:
                    string rpr_file = ((string)(_cmdIns.Parameter.ArgValue));
                    setSucceed = m_Model.TryToLoadRprX(rpr_file);
                    break;

                default:
                    setSucceed = false;
                    m_Model.logInf.WriteLine(
                                              "****Error: Usupported Parameter {0}",
                                              _cmdIns.Parameter.ParameterDescr.id
                                              );
                    break;
            }// switch _cmdIns.id

            if(setSucceed)
            {
                this.ReturnOK();
                return;
            }

            this.ReturnFailed();
        }

        void TcpWriteUint(System.Drawing.Design.UITypeEditor msg)
        {
        }

        /// <summary>
        /// Replies OK followed by the value, or failed alone. Each value is written with the
        /// BinaryWriter overload for its type, for example 4 bytes for a uint, 8 for a double, and
        /// a length-prefixed string for a string, so the client must know which type each parameter
        /// returns.
        /// </summary>
        void ProcessGetCommand(CommandInstance _cmdIns)
        {
            Console.WriteLine("ProcessGetCommand: {0}", _cmdIns.Parameter.ParameterDescr.ParameterName);
            LogX.WriteLine("ProcessGetCommand: {0}", _cmdIns.Parameter.ParameterDescr.ParameterName);
            switch(_cmdIns.Parameter.ParameterDescr.id)
            {
                case CommandParams.MirrorSpeed:
                    this.ReturnOK();
                    m_CommandSenderTCP.Write(m_Model.Model.MobileMirrorSpeed);
                    return;
                case CommandParams.AzimuthSpeed:
                    this.ReturnOK();
                    m_CommandSenderTCP.Write(m_Model.Model.MobileAzimuthSpeed);
                    return;
                case CommandParams.MinIntensity:
                    this.ReturnOK();
                    m_CommandSenderTCP.Write(m_Model.Model.MinIntensity);
                    return;
                case CommandParams.configuration:
                    // An empty configuration is answered with failed and no value.
                    string cfg = m_Model.Model.GetConfiguration();
                    if(cfg != String.Empty)
                    {
                        this.ReturnOK();
                        m_CommandSenderTCP.Write(m_Model.Model.GetConfiguration());
                    } //if (cfg != String.Empty)
                    else
                    {
                        Console.WriteLine("Cfg not set");
                        m_Model.logInf.WriteLine("Cfg not set");
                        this.ReturnFailed();
                    }
                    return;
                case CommandParams.ScannerId:
                    this.ReturnOK();
                    m_CommandSenderTCP.Write(m_Model.Model.Scanner.ScannerID());
                    return;
                case CommandParams.ScanFolder:
                    this.ReturnOK();
                    m_CommandSenderTCP.Write(m_Model.Model.GetC3DFolder());
                    return;
                case CommandParams.WorkFolder:
                    this.ReturnOK();
                    m_CommandSenderTCP.Write(m_Model.Model.GetWorkFolder());
                    return;
                // OK is sent before the RPR string is looked up by the scanner's ID, so this case
                // never replies failed.
                case CommandParams.RprPath:
                    this.ReturnOK();
                    string rprStr;
                    m_Model.Model.rprProvider.GetRPR(m_Model.Model.Scanner.ScannerID().ToString(), out rprStr);
                    m_CommandSenderTCP.Write(rprStr);
                    return;
                case CommandParams.Emulation:
                    this.ReturnOK();
                    m_CommandSenderTCP.Write(melvania.lib.HWEnv.HWDebugging.EmulationMode);
                    return;
                case CommandParams.Decimation:
                    this.ReturnOK();
                    System.Console.WriteLine("0");
                    m_CommandSenderTCP.Write(m_Model.Model.DecimationFactor);
                    System.Console.WriteLine("DecimationFactor = {0}", m_Model.Model.DecimationFactor);
                    return;
                // Without a specified parking position, only failed is sent, with no value.
                case CommandParams.ParkingPosition:
                    if(m_Model.Model.Scanner.ParkingPositionSpecified())
                    {
                        this.ReturnOK();
                        m_CommandSenderTCP.Write(m_Model.Model.Scanner.ParkingPosition());
                    } //if (m_Model.Model.Scanner.ParkingPositionSpecified())
                    else
                        this.ReturnFailed();
                    return;
                case CommandParams.VDens:
                    this.ReturnOK();
                    m_CommandSenderTCP.Write(m_Model.Model.VDens);
                    return;
                case CommandParams.HDens:
                    this.ReturnOK();
                    m_CommandSenderTCP.Write(m_Model.Model.HDens);
                    return;
                default:
                    m_Model.logInf.WriteLine(
                                              "****Error: Unsupported Parameter {0}",
                                              _cmdIns.Parameter.ParameterDescr.id
                                              );
                    this.ReturnFailed();
                    return;
            }// switch _cmdIns.id
        } // ProcessGetCommand()

        /// <summary>
        /// Stops the model if it holds data, then blocks, polling once a second, until the Scanning
        /// flag clears. This runs inside the session lock, so no other command of this session is
        /// handled meanwhile.
        /// </summary>
        void ProcessExitCommand()
        {
            if((m_Model.GetState() & SurphSLAMState.HasData) != 0)
            {
                m_Model.Stop();
            }
            //<WorkAround>
            //Scanner is usually still running because the SurphSLAMModel was initiated by the scanner and thus keeps on scanning once the SLAM client has closed the connection.
            //To avoid this, we're waiting for the scanner to stop if it was still scanning.
            while((m_Model.GetState() & SurphSLAMState.Scanning) != 0)
            {
                System.Threading.Thread.Sleep(1000);
            }
            //</WorkAround>
        }

        /// <summary>
        /// Stops the model only when it holds data or has failed. In any other state nothing is
        /// done, and ProcessCommandInput still replies OK.
        /// </summary>
        void ProcessStopCommand()
        {
            SurphSLAMState state = m_Model.GetState();
            if(((state & SurphSLAMState.HasData) != 0) || ((state & SurphSLAMState.Failed) != 0))
            {
                m_Model.Stop();
            }
        }

        /// <summary>
        /// Replies OK followed by the SLAM state flags as a uint. This reads GetSlamState, while
        /// Exit and Stop test GetState.
        /// </summary>
        void ProcessGetStatusCommand()
        {
            this.ReturnOK();
            SurphSLAMState state = m_Model.GetSlamState();
            m_CommandSenderTCP.Write((uint)state);
        }

        /// <summary>
        /// Receives an RPR upload whose byte count is the command argument. The first OK tells the
        /// client to send the data. A second status then follows: failed if the argument is not a
        /// valid count or the stream ends early, otherwise ok or failed from SetRpr.
        /// </summary>
        void ProcessSetRprCommand(CommandInstance _cmdIns)
        {
            this.ReturnOK();
            try
            {
                int rprLength = int.Parse((string)_cmdIns.argument);
                // The buffer holds at most 4096 chars, so 10000 bytes arrive in reads of up to
                // 4096, 4096 and 1808. A count of 0 skips the loop and passes an empty array to
                // SetRpr.
                char[] rprChunk = new char[Math.Min(rprLength, 4096)];
                byte[] rprSer;
                using(MemoryStream rprReceived = new MemoryStream())
                {
                    int readBytes = 0;
                    while(readBytes < rprLength)
                    {
                        // Reading through the same StreamReader keeps any payload bytes it
                        // buffered along with the command line. Each char holds one byte, so
                        // casting back to byte restores the data.
                        int chunkRead = m_CommandReceiverTCP.Read(rprChunk, 0, Math.Min(rprChunk.Length, rprLength - readBytes));
                        // A read of 0 means the stream ended; the count check below then answers
                        // failed.
                        if(chunkRead <= 0)
                            break;
                        for(int i = 0; i < chunkRead; i++)
                        {
                            rprReceived.WriteByte((byte)rprChunk[i]);
                        }
                        readBytes += chunkRead;
                    }
                    if(readBytes != rprLength)
                    {
                        this.ReturnFailed();
                        return;
                    }
                    rprSer = rprReceived.ToArray();
                }
                bool setRprSuccesfull = m_Model.SetRpr(rprSer);

                if(setRprSuccesfull)
                {
                    // ok and failed are written directly rather than through ReturnOK or
                    // ReturnFailed, so this result is not logged to LogX.
                    m_CommandSenderTCP.Write(ok);
                }
                else
                {
                    m_CommandSenderTCP.Write(failed);
                }
            }
            catch(Exception x)
            {
                Console.WriteLine(x.Message);
                this.ReturnFailed();
            }
        }

        /// <summary>
        /// Replies OK followed by interface version 1 as a uint.
        /// </summary>
        void ProcessInterfaceVersion()
        {
            this.ReturnOK();
            m_CommandSenderTCP.Write((uint)1);
        }

        /// <summary>
        /// Starts a mobile scan
        /// </summary>
        /// <returns></returns>
        private bool ProcessStartCommand()
        {
            return m_Model.StartMobileScan();
        }

        /// <summary>
        /// Starts a static scan
        /// </summary>
        /// <returns></returns>
        private bool ProcessScanCommand()
        {
            return m_Model.StartStaticScan();
        }

        /// <summary>
        /// Every status word passes through here as a 4-byte little-endian uint.
        /// </summary>
        private void ReturnStatus(uint _sta)
        {
            m_CommandSenderTCP.Write(_sta);
        }

        /// <summary>
        /// ReturnOK and ReturnFailed log the outcome to LogX before writing the status word.
        /// </summary>
        private void ReturnOK()
        {
            this.LogX.WriteLine("Command success");
            this.ReturnStatus(ok);
        }

        private void ReturnFailed()
        {
            this.LogX.WriteLine("Command failed");
            this.ReturnStatus(failed);
        }

        /// <summary>
        /// Maps a handler's success flag to the ok or failed reply.
        /// </summary>
        private void ReturnBool(bool _res)
        {
            if(_res)
            {
                this.ReturnOK();
            }
            else
            {
                this.ReturnFailed();
            }
        }

    }
}
