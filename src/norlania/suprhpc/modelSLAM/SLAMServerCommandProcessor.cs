using System;

using System.Net.Sockets;
using System.Threading;
using System.IO;

namespace norlania.suprhpc.modelSLAM
{
    /// <summary>
    /// Accepts command clients on a background thread and gives each accepted client its own
    /// session thread, so one slow client never blocks the accept loop.
    /// </summary>
    public class SLAMServerCommandProcessor
    {
        private SurphSLAMModelSynchronized m_Model;

        public SLAMServerCommandProcessor(SurphSLAMModelSynchronized mModel)
        {
            m_Model = mModel;
        }

        Thread commandLoopThread;


        private TextWriter LogX
        { get {return m_Model.logX;}}

        protected void backgroundCommandLoop()
        {
            Console.WriteLine("Server running, listening to port " + SurphSLAMModel.TCPServerCmdPort.ToString() + " at " + SurphSLAMModel.TCPServerIP.ToString());
            LogX.WriteLine("Server running, listening to port " + SurphSLAMModel.TCPServerCmdPort.ToString() + " at " + SurphSLAMModel.TCPServerIP.ToString());

            Console.WriteLine("Hit Ctrl-C to exit");
            
            // The outer loop never ends: when accepting fails, the exception message is printed
            // and the listener stopped, then it is started again and accepting goes on.
            while (true)       //Loop to reconnect.
            {
                try
                {
                    // Does nothing while the listener is still started.
                    SurphSLAMService.SurphSLAMServerHelper.m_cmdListener.Start();
                    while (true)    //Wait for as many clients as requested.
                    {
                        // Blocks until a client connects; this listener is shared through the
                        // helper, not owned by this class.
                        TcpClient tcpClient = SurphSLAMService.SurphSLAMServerHelper.m_cmdListener.AcceptTcpClient();    //Wait for client.

                        SessionWithClient newConnection = new SessionWithClient(tcpClient,m_Model);
                        // One thread per session, none of them background threads, so an open
                        // session keeps the process alive after this loop's thread ends.
                        Thread loopThread = new Thread(newConnection.Loop);
                        loopThread.Name = "CommandListener";
                        loopThread.Start();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
                finally
                {
                    // Stop runs on every failure; the Start above opens the listener again.
                    if (SurphSLAMService.SurphSLAMServerHelper.m_cmdListener != null)
                        SurphSLAMService.SurphSLAMServerHelper.m_cmdListener.Stop();
                }
            }
        }
        public Thread StartTCPCommandListener(Object _main)
        {
            commandLoopThread = new Thread(backgroundCommandLoop);
            commandLoopThread.Name = "SLAMServerCommandListener";
            // A background thread, so it does not hold the process open on exit.
            commandLoopThread.IsBackground = true;
            commandLoopThread.Start();
            return commandLoopThread;
        }
    }
}
