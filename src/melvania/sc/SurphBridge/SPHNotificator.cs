/*
 * Each Notify method raises one event and wraps its arguments in an event-args object. ?.Invoke
 * makes a call with no subscribers do nothing. Instance events reach only the subscribers of that
 * instance. OnScanImageUpdated and OnScanImageStatus are static Actions raised from instance
 * methods, so every subscriber gets them whichever instance raises them. OnProcPreviewEnd is
 * static and uses m_sphNotificator as sender.
 */
using System;
using BsEvScanApi;
using norlania.lib.math.scan;

namespace melvania.sc.SurphBridge
{
    /// <summary>
    /// Passes the scanner's notifications on to the model; m_sphNotificator is the instance the
    /// scanner layer raises them on.
    /// </summary>
    public class SPHNotificator
    {
        /// <summary>
        /// Not set in this class. It is the sender of NotifyProcPreviewEnd and is null until
        /// assigned.
        /// </summary>
        public static SPHNotificator m_sphNotificator;

        public event EventHandler<EVInstrumentConnectedArgs> OnInstrumentConnected;
        public event EventHandler<EVHWInitArgs> OnHWInit;
        public event EventHandler<EVCameraStatusArgs> OnPhotoSeriesDone;
        public event EventHandler OnScanFinished;
        public event EventHandler OnScanInterrupted;
        public event EventHandler OnScanStarted;
        public event EventHandler OnHWInited;
        public event EventHandler OnStateChanged;
        public event EventHandler OnScanProgress;
        public event EventHandler OnPanMoved;
        public event EventHandler OnZeroMarkFound;
        public event EventHandler OnParkingComplete;

        public static event EventHandler OnProcPreviewEnd;
        public static event Action OnScanImageUpdated;
        public static event Action OnScanImageStatus;

        public void NotifyStateChanged(bool _connected)
        {
            // Sends the same args type as NotifyInstrumentConnected, so handlers can tell the two
            // apart only by the event.
            OnStateChanged?.Invoke(this, new EVInstrumentConnectedArgs(_connected));
        }

        public void NotifyInstrumentConnected(bool _connected)
        {
            OnInstrumentConnected?.Invoke(this, new EVInstrumentConnectedArgs(_connected));
        }

        public void NotifyHWInitStarted()
        {
            OnHWInit?.Invoke(this, new EVHWInitArgs());
        }

        public void NotifyHWInitCompleted(bool _ok)
        {
            // Raises OnHWInited, not OnHWInit. It is a plain EventHandler, so handlers must cast e
            // to EVHWInitedArgs.
            OnHWInited?.Invoke(this, new EVHWInitedArgs(_ok));
        }

        public void NotifyScanStarted()
        {
            OnScanStarted?.Invoke(this, EventArgs.Empty);
        }

        public void NotifyScanFinished()
        {
            OnScanFinished?.Invoke(this, EventArgs.Empty);
        }

        public void NotifyScanInterrupted()
        {
            OnScanInterrupted?.Invoke(this, EventArgs.Empty);
        }

        public void NotifyScanProgress(int _done)
        {
            // OnScanProgress, OnZeroMarkFound, OnPanMoved and OnParkingComplete are plain
            // EventHandlers too. Handlers must cast e to read the values.
            OnScanProgress?.Invoke(this, new EVScanProgressArgs(_done));
        }

        public void NotifyZeroMarkFound(double _idx, bool _cancelled)
        {
            OnZeroMarkFound?.Invoke(this, new EVZeroMarkFoundArgs(_idx, _cancelled));
        }

        public void NotifyPanMoved(double _pos)
        {
            OnPanMoved?.Invoke(this, new EVPanMovedArgs(_pos));
        }

        public void NotifyParkingComplete(bool _ok)
        {
            OnParkingComplete?.Invoke(this, new EVParkingCompleteArgs(_ok));
        }

        public void NotifyPhotoSeriesDone(EVCameraStatusArgs.statusType _status)
        {
            OnPhotoSeriesDone?.Invoke(this, new EVCameraStatusArgs(_status));
        }

        public void NotifyImageUpdated()
        {
            OnScanImageUpdated?.Invoke();
        }

        public void NotifyImageStatus()
        {
            OnScanImageStatus?.Invoke();
        }

        public static void NotifyProcPreviewEnd(EVProcPreviewEndArgs _args)
        {
            // The sender is the static field, whichever code calls.
            OnProcPreviewEnd?.Invoke(m_sphNotificator, _args);
        }
    }
}
