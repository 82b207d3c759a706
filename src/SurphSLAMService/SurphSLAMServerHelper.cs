/*
 * Starts the SLAM service: it reads config flags, prepares the work folder and media, builds two
 * synchronized log writers, wires them into the model and its synchronized wrapper, opens the
 * command and data TCP listeners and starts the command-listener thread. RunMain fills the static
 * media and log fields that the exception handlers read, and those handlers skip logging while the
 * logs are null. After the listener starts, it tries to connect the scanner and may wait for it on
 * USB.
 */
namespace SurphSLAMService
{
  using System;
  using System.Net.Sockets;
  using System.Windows.Threading;
  using norlania.surphpc.ispc;
  using norlania.surphpc.registry;
  using norlania.surphpc.media;
  using norlania.surphpc.model;
  using norlania.lib.system;
  using System.Threading;
  using melvania.lib.HWEnv;
  using BsScanApi;
  using melvania.sc.HWCore;
  using System.IO;
  using System.Reflection;
  using norlania.suprhpc.modelSLAM;

  public static class SurphSLAMServerHelper
  {
    static FixedMedia m_Media;
    static TextWriter logX;
    static TextWriter logInf;

    /// <summary>
    /// Config values are read once during static initialization; the flags default to false and the
    /// paths default to empty.
    /// </summary>
    public static bool Embedded = AppConfig.GetBool("SurphaserServer.Embedded", false);
    public static bool TraceModel = AppConfig.GetBool("SurphaserServer.TraceModel", false);
    public static bool AutoConnect = AppConfig.GetBool("SurphaserServer.AutoConnect", false);
    public static bool WaitUSB = AppConfig.GetBool("SurphaserServer.WaitUSB", false);
    public static bool UseRegistry = AppConfig.GetBool("SurphaserServer.UseRegistry", false);
    public static string RPRPath = AppConfig.GetString("SurphaserServer.RPRPath", "");
    public static string WorkFolder = AppConfig.GetString("SurphaserServer.WorkFolder", "");
    public static TcpListener m_dataListener;
    public static TcpListener m_cmdListener;
    static SPCRprProviderRegistry rprProvider = null;

    public static Thread RunMain(object _main)
    {
      EnvironmentDescriptionSurphSLAMService envDesc = new EnvironmentDescriptionSurphSLAMService();
      norlania.surphpc.registry.ParamsHelper.SEnvironment = envDesc;
      try
      {
        m_Media = new FixedMedia(envDesc);
        // An empty WorkFolder falls back to the application directory; a configured one overrides
        // the environment's ApplicationDirectory so both name the same folder.
        if (string.IsNullOrEmpty(WorkFolder))
        {
          WorkFolder = envDesc.ApplicationDirectory;
        }
        else
        {
          envDesc.ApplicationDirectory = WorkFolder;
        }
        if (!Directory.Exists(WorkFolder))
        {
          Directory.CreateDirectory(WorkFolder);
        }

        m_Media.SetApplicationFolder(WorkFolder);
        HWEnv.WriteLine("--Company directory: {0}", envDesc.CompanyDirectory);
        HWEnv.WriteLine("--RegistryFolderPath: {0}", envDesc.RegistryFolderPath);
      } catch (Exception e)
      {
        string err = String.Format("Exception during setting of Application Folder {0}", e.Message);
        Console.WriteLine(err);
        HWEnv.WriteLine(err);
      }

      m_Log _logX = new m_Log();
      _logX.LogName = ".xlog";
      _logX.DateTemplate = "yyyy_MM_dd_HH_mm";
      _logX.media = m_Media;
      _logX.Encrypted = false;
      // TextWriter.Synchronized serializes writes, so the model and listener threads can share
      // this writer.
      logX = TextWriter.Synchronized(new PrefixedWriter(new StreamWriter(_logX)));

      m_Log _logInfo = new m_Log();
      _logInfo.LogName = ".log";
      _logInfo.DateTemplate = "yy_MM_dd_HH_mm";
      _logInfo.media = m_Media;
      _logInfo.Encrypted = false;
      _logInfo.CopyIntoConsole = true;
      _logInfo.ForwardStream = _logX;
      logInf = TextWriter.Synchronized(new PrefixedWriter(new StreamWriter(_logInfo)));

      // GetEntryAssembly can return null under an unmanaged host, so the executing assembly is the
      // fallback for the version line.
      AssemblyName assemblyName = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName();
      string ver = assemblyName.Name + ", " + assemblyName.Version;
      logInf.WriteLine(ver);
      logX.WriteLine(ver);
      rprProvider = new SPCRprProviderRegistry();
      rprProvider.logX = logX;
      var Model = new SurphSLAMModel();
      Model.logX = logX;
      Model.logInf = logInf;
      Model.logInfWrapper = _logInfo;
      Model.logXWrapper = _logX;
      Model.media = m_Media;
      Model.rprProvider = rprProvider;

      // The handler is registered only after both logs exist, so unhandled exceptions from here on
      // also reach the log files.
      SetGlobalExceptions();
      m_Media.SetC3DPath(Path.Combine(WorkFolder, "Scan"));

      //Synchronizing here
      var ModelSynch = new SurphSLAMModelSynchronized(Model);
      ModelSynch.logX = logX;
      // Model tracing goes to the .xlog writer only when TraceModel is set; otherwise logTrc is
      // null.
      ModelSynch.logTrc = TraceModel ? logX : null;
      ModelSynch.logInf = logInf;

      Model.InitializeModel(logX, logInf, AutoConnect);

      string err_path = Path.Combine(WorkFolder, "Log", "Error.elog");
      ScannerBase.SetLog(logX, logInf);
      HWEnv.SetErrorLogPath(err_path);

      m_cmdListener     = new TcpListener(SurphSLAMModel.TCPServerIP, SurphSLAMModel.TCPServerCmdPort);
      m_dataListener    = new TcpListener(SurphSLAMModel.TCPServerIP, SurphSLAMModel.TCPServerDataPort);
      // Both listeners are started before the command-listener thread is launched.
      m_cmdListener.Start();
      m_dataListener.Start();
      var SLAMThread     = ModelSynch.SLAMServerCommandProcessor.StartTCPCommandListener(_main);


      Model.TryToConnectScanner(0);
      // The USB wait is skipped in emulation mode and on Unix platforms.
      if (!SurphaserModelBase.EmulationMode && Environment.OSVersion.Platform != PlatformID.Unix)
      {
        WaitScanner();
      }
      return SLAMThread;
    }


    /// <summary>
    /// Polls 20 times at 500 ms, so it waits about 10 seconds at most, then returns silently
    /// whether or not a scanner was found.
    /// </summary>
    static void WaitScanner()
    {
      for (int i = 0; i < 20; i++)
      {
        if (USBDevice.IsScannerPresent())
        {
          return;
        }
        Thread.Sleep(500);
      }
    }

    public static void SetGlobalExceptions()
    {
      AppDomain currentDomain = AppDomain.CurrentDomain;
      currentDomain.UnhandledException += UnhandledExceptionHandler;
    }

    public static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
    {
      Exception e = (Exception)args.ExceptionObject;
      Console.WriteLine("Unhandled exception caught : " + e);
      // The console always gets the full exception; the logs are written only once both exist, the
      // info log with the message and the .xlog with full details.
      if (logInf == null) return;
      if (logX == null) return;
      logInf.WriteLine("Unhandled exception caught : " + e.Message);
      logX.WriteLine("Unhandled exception caught : " + e);
    }

    static void OnThreadException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
      try
      {
        if (m_Media != null)
        {
          if (m_Media.IsMediaReady())
          {
            // The file name comes from the current time to the minute, so two failures within one
            // minute write to the same file.
            string errorfile = Path.Combine(m_Media.GetWorkFolder(), "Log", DateTime.Now.ToString("yyyy_MM_dd_HH_mm") + ".elog");
            File.WriteAllText(errorfile, e.Exception.ToString());
          }
        }
      } catch
      {
      }
      Environment.Exit(1);
    }

    static void OnExit(object sender, System.EventArgs eventArgs)
    {
      Environment.Exit(0);
    }
  }


}
