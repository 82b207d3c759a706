/*
 * Wraps a SurphSLAMModel so each model operation runs one at a time under a lock on this object,
 * and exposes it as a single-instance WCF service implementing ISurphSLAMModel. Each operation
 * writes a trace line, forwards to Model, and on any exception logs it to the info and exception
 * writers. It then hands the exception to the subscribed exception handlers, which either swallow
 * it or cause it to be rethrown. When the exception is swallowed, the method returns a fixed
 * fallback value instead of the model's result. The command processor built in the constructor
 * holds a reference back to this wrapper.
 */
using System;
using System.IO;
using System.Collections.Generic;

using System.ServiceModel;

using norlania.scan;

using norlania.scan.runtime;
using norlania.surphpc.ispc;


namespace norlania.suprhpc.modelSLAM
{
    /// <summary>
    /// InstanceContextMode.Single makes WCF use one instance for all clients and calls, so the
    /// lock, the loggers and the handlers below are shared by every caller.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SurphSLAMModelSynchronized : ISurphSLAMModel
    {
        /// <summary>
        /// Each writer is optional, and a null writer turns that kind of output off. logTrc gets
        /// one line per traced call, logInf gets the exception message, and logX gets the full
        /// exception text.
        /// </summary>
        public TextWriter logTrc;
        public TextWriter logInf;
        public TextWriter logX;

        /// <summary>
        /// Backing delegate for the exceptionHandler event. callExceptionHandler reads it without
        /// taking the lock.
        /// </summary>
        private Func<System.Exception, bool> _exceptionHandler;

        public SurphSLAMModel Model { get; set; }

        private readonly SLAMServerCommandProcessor _slamServerCommandProcessor;
		public SLAMServerCommandProcessor SLAMServerCommandProcessor => _slamServerCommandProcessor;

		/// <summary>
		/// Both accessors use a compare-exchange loop. They build a new combined or reduced
		/// delegate from the value they read, and store it only if the field still holds that
		/// value. If another thread changed it first, the loop retries with the newer value, so
		/// concurrent subscriptions are not lost.
		/// </summary>
		public event Func<System.Exception, bool> exceptionHandler
		{
			add
			{
				Func<System.Exception, bool> expected, current = this._exceptionHandler;
				do
				{
					expected = current;
					Func<System.Exception, bool> updated =
						(Func<System.Exception, bool>) Delegate.Combine(expected, value);
					// CompareExchange returns what the field held; the swap happened only when
					// that equals expected.
					current = System.Threading.Interlocked.CompareExchange<Func<System.Exception, bool>>(ref this._exceptionHandler, updated, expected);
				} while ((object) current != (object) expected);
			}
			remove
			{
				Func<System.Exception, bool> expected, current = this._exceptionHandler;
				do
				{
					expected = current;
					Func<System.Exception, bool> updated =
						(Func<System.Exception, bool>) Delegate.Remove(expected, value);
					current = System.Threading.Interlocked.CompareExchange<Func<System.Exception, bool>>(ref this._exceptionHandler, updated,
						expected);
				} while ((object) current != (object) expected);
			}
		}

		/// <summary>
		/// With no subscribers, every exception is swallowed and the caller returns its fallback.
		/// With several subscribers, only the last handler's return value decides. False rethrows
		/// out of the calling method, and the lock statement still releases the lock.
		/// </summary>
		void callExceptionHandler(System.Exception ex)
        {
            if (_exceptionHandler != null)
            {
                if (!_exceptionHandler(ex))
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// The format must contain a {0} placeholder. For example, "SetZero {0}" writes "SetZero "
        /// plus the message to logInf, and "SetZero " plus the exception's ToString text to logX.
        /// </summary>
        void logError(string format, System.Exception ex)
        {
            if (logInf != null)
            {
                logInf.WriteLine(string.Format(format, ex.Message));
            }

            if (logX != null)
            {
                logX.WriteLine(string.Format(format, ex));
            }
        }

        /// <summary>
        /// With no objs, the format is written unchanged as long as it has no braces.
        /// </summary>
        void logTrace(string format, params object[] objs)
        {
            if (logTrc != null)
            {
                logTrc.WriteLine(string.Format(format, objs));
            }
        }

		/// <summary>
		/// Chaining to this() creates the command processor before Model is assigned, so the
		/// processor's constructor runs while Model is still null.
		/// </summary>
		public SurphSLAMModelSynchronized(SurphSLAMModel _model) : this()
        {
			Model = _model;
		}

		public SurphSLAMModelSynchronized()
		{
			// The processor receives this wrapper rather than the model, so it is tied to this
			// instance and whatever Model it holds later.
			_slamServerCommandProcessor = new SLAMServerCommandProcessor(this);
		}
        public void Dispose()
        { }

        ~SurphSLAMModelSynchronized()
        {
            Dispose();
        }

        public bool RegisterRprFile(string local_file)
        {
            // All operations share this lock, so a slow model call blocks every other call,
            // including state queries.
            lock (this)
            {
                try
                {
                    logTrace("RegisterRprFile: {0}", local_file);

                    // If Model is still null, the NullReferenceException is caught below and
                    // handled like any model failure.
                    return Model.RegisterRprFile(local_file);
                }
                catch (System.Exception ex)
                {
                    logError("RegisterRprFile {0}", ex);
                    callExceptionHandler(ex);

                    // Reached only when no handler is subscribed or the handlers return true.
                    return false;
                }
            }
        }

        public bool TryToLoadRprX(string local_file)
        {
            lock (this)
            {
                try
                {
                    logTrace("TryToLoadRprX: {0}", local_file);

                    return Model.TryToLoadRprX(local_file);
                }
                catch (System.Exception ex)
                {
                    logError("TryToLoadRprX {0}", ex);
                    callExceptionHandler(ex);

                    return false;
                }
            }
        }

        /// <summary>
        /// Reads the same Model.SLAMState as GetState and writes the same trace label.
        /// </summary>
        public norlania.surphpc.ispc.SurphSLAMState GetSlamState()
        {
            lock (this)
            {
                try
                {
                    logTrace("GetState");
                    return Model.SLAMState;
                  }
                catch (System.Exception ex)
                {
                    logError("GetState {0}", ex);
                    callExceptionHandler(ex);

                    // Failure is reported as Disconnected, whatever the model's real state.
                    return SurphSLAMState.Disconnected;
                }
            }
        }

        /// <summary>
        /// On failure this reports Disconnected, like GetSlamState.
        /// </summary>
        public norlania.surphpc.ispc.SurphSLAMState GetState()
        {
            lock (this)
            {
                try
                {
                    logTrace("GetState");
                    return Model.SLAMState;
                }
                catch (System.Exception ex)
                {
                    logError("GetState {0}", ex);
                    callExceptionHandler(ex);

                    return SurphSLAMState.Disconnected;
                }
            }
        }


        /// <summary>
        /// Void operations have no fallback, so a swallowed exception leaves the caller unaware the
        /// call failed.
        /// </summary>
        public void SetDetailedLog(bool detailedLog)
        {
            lock (this)
            {
                try
                {
                    logTrace("SetDetailedLog");

                    this.Model.SetDetailedLog(detailedLog);
                }
                catch (System.Exception ex)
                {
                    logError("SetDetailedLog {0}", ex);
                    callExceptionHandler(ex);
                }
            }
        }

        /// <summary>
        /// scId is passed through unchecked; any range rules are the model's.
        /// </summary>
        public bool TryToConnectScanner(int scId)
        {
            lock (this)
            {
                try
                {
                    logTrace("TryToConnectScanner");

                    return this.Model.TryToConnectScanner(scId);
                }
                catch (System.Exception ex)
                {
                    logError("TryToConnectScanner {0}", ex);
                    callExceptionHandler(ex);

                    return false;
                }
            }
        }

        public int GetScannerID()
        {
            lock (this)
            {
                try
                {
                    logTrace("GetScannerID");

                    return this.Model.GetScannerID();
                }
                catch (System.Exception ex)
                {
                    logError("GetScannerID {0}", ex);
                    callExceptionHandler(ex);

                    // -1 is the value returned when the lookup fails.
                    return -1;
                }
            }
        }

        public string[] GetScannerConfigs()
        {
            lock (this)
            {
                try
                {
                    logTrace("GetScannerConfigs");

                    return Model.GetScannerConfigs();
                }
                catch (System.Exception ex)
                {
                    logError("GetScannerConfigs {0}", ex);
                    callExceptionHandler(ex);

                    // An empty array rather than null is returned on failure, so callers can
                    // enumerate the result directly.
                    return new string[0];
                }
            }
        }

        /// <summary>
        /// The byte array goes to the model as is; it is neither traced nor copied here.
        /// </summary>
        public bool SetRpr(byte[] bxml)
        {
            lock (this)
            {
                try
                {
                    logTrace("SetRpr(bxml)");

                    return this.Model.SetRpr(bxml);
                }
                catch (System.Exception ex)
                {
                    logError("SetRpr(bxml) {0}", ex);
                    callExceptionHandler(ex);

                    return false;
                }
            }
        }

        public string GetWorkFolder()
        {
            lock (this)
            {
                try
                {
                    logTrace("GetWorkFolder");

                    return this.Model.GetWorkFolder();
                }
                catch (System.Exception ex)
                {
                    logError("GetWorkFolder {0}", ex);
                    callExceptionHandler(ex);

                    // An empty string is the failure value, not null.
                    return string.Empty;
                }
            }
        }

        public void SetWorkFolder(string path)
        {
            lock (this)
            {
                try
                {
                    // The path is traced before the model sees it, so a rejected path still shows
                    // in the trace log.
                    logTrace("SetWorkFolder {0}", path);

                    Model.SetWorkFolder(path);
                }
                catch (System.Exception ex)
                {
                    logError("SetWorkFolder {0}", ex);
                    callExceptionHandler(ex);
                }
            }
        }

        public double GetPanPosition()
        {
            lock (this)
            {
                try
                {
                    logTrace("GetPanPosition");
                    return Model.GetPanPosition();
                }
                catch (System.Exception ex)
                {
                    logError("GetPanPosition {0}", ex);
                    callExceptionHandler(ex);

                    // -500 is the fixed value returned when reading the position fails.
                    return -500d;
                }
            }
        }


        public void SetZero()
        {
            lock (this)
            {
                try
                {
                    logTrace("SetZero");
                    Model.SetZero();
                }
                catch (System.Exception ex)
                {
                    logError("SetZero {0}", ex);
                    callExceptionHandler(ex);
                }
            }
        }

        /// <summary>
        /// Both scan starts trace and log under the label "Scan".
        /// </summary>
        public bool StartMobileScan()
        {
            lock (this)
            {
                try
                {
                    logTrace("Scan");
                    return Model.StartMobileScan();
                }
                catch (System.Exception ex)
                {
                    logError("Scan {0}", ex);
                    callExceptionHandler(ex);

                    return false;
                }
            }
        }

        /// <summary>
        /// This returns false on a swallowed failure, the same value the model might return for a
        /// refused start.
        /// </summary>
        public bool StartStaticScan()
        {
            lock (this)
            {
                try
                {
                    logTrace("Scan");
                    return Model.StartStaticScan();
                }
                catch (System.Exception ex)
                {
                    logError("Scan {0}", ex);
                    callExceptionHandler(ex);

                    return false;
                }
            }
        }

        /// <summary>
        /// Stop takes the same lock as the scan starts, so it waits until any running model call
        /// returns.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                try
                {
                    logTrace("Stop");
                    Model.Stop();
                }
                catch (System.Exception ex)
                {
                    logError("Stop {0}", ex);
                    callExceptionHandler(ex);
                }
            }
        }

        /// <summary>
        /// The fan methods write no trace line; only their failures are logged.
        /// </summary>
        public bool GetFanStatus()
        {
            lock (this)
            {
                try
                {
                    return this.Model.GetFanStatus();
                }
                catch (System.Exception ex)
                {
                    logError("GetFanStatus {0}", ex);
                    callExceptionHandler(ex);

                    return false;
                }
            }
        }

        /// <summary>
        /// A swallowed failure here leaves the fan state unchanged and the caller unaware of it.
        /// </summary>
        public void SetFanStatus(Boolean val)
        {
            lock (this)
            {
                try
                {
                    this.Model.SetFanStatus(val);
                }
                catch (System.Exception ex)
                {
                    logError("SetFanStatus {0}", ex);
                    callExceptionHandler(ex);
                }
            }
        }
    }
}
