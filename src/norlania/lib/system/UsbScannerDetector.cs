/*
 * Tracks whether a particular USB scanner is attached and calls registered delegates when that
 * state flips. A single lazily created instance runs two WMI event watchers, one for creation and
 * one for deletion of USB controller-device associations. Each event reruns a Plug and Play device
 * query and compares the result with the cached flag, firing connect delegates when it goes from
 * false to true and disconnect delegates when it goes from true to false. Registering a handler or
 * calling IsConnected creates the instance; Close stops the watchers and drops the instance, so
 * the next such call starts fresh ones.
 */
using System;
using System.Linq;
using norlania.lib.log;
using System.Management;
using System.Reflection;

namespace norlania.lib.system
{
    public class UsbScannerDetector
    {
        private static readonly IBSILog m_log =
              NORLANIALog.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void Connect();
        
        Connect routineConnect;
        Connect routineDisconnect;

        static UsbScannerDetector Default = null;
        ManagementEventWatcher winsert;
        ManagementEventWatcher wdelete;

        bool m_connected;


        bool Connected
        {
            get
            {
                try
                {
                    ManagementScope ms = new ManagementScope(@"\root\cimv2");
                    // Each read runs a fresh query for Plug and Play entities whose device id
                    // contains USB and whose caption matches a fixed pattern; any failure is
                    // logged and counts as not connected.
                    ObjectQuery oq = new ObjectQuery("select * from Win32_PnpEntity where deviceid like \"%USB%\" and caption like \"%Surphaser%\"");
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher(ms, oq))
                    using (var res = s.Get())
                        return res.Count > 0;
                }
                catch (Exception e)
                {
                    m_log.Error(e.Message, e);
                    return false;
                }
            }
        }

        public static void OnConnect(Connect r)
        {
            if (Default == null) Default = new UsbScannerDetector();
            Default.routineConnect += r;
        }

        public static void OnConnectRemove(Connect r)
        {
            if (Default == null) return;
            try {
                // Removing a delegate that was never added leaves the list unchanged.
                Default.routineConnect -= r;
            } catch(Exception e)
            {
                m_log.Error(e.Message, e);
            }
        }

        public static void OnDisconnect(Connect r)
        {
            if (Default == null) Default = new UsbScannerDetector();
            Default.routineDisconnect += r;
        }

        public static void OnDisconnectRemove(Connect r)
        {
            if (Default == null) return;
            try
            {
                Default.routineDisconnect -= r;
            }
            catch (Exception e)
            {
                m_log.Error(e.Message, e);
            }
        }

        public static void Close()
        {
            if (Default == null) return;
            Default.Stop();
            Default = null;
        }

        public static bool IsConnected()
        {
            if (Default == null) Default = new UsbScannerDetector();
            // Returns the flag cached at start-up or at the last USB event, not the result of a
            // fresh query.
            return Default.m_connected;
        }

        UsbScannerDetector()
        {
            RegisterHandlers();
        }

        void RegisterHandlers()
        {
            //inizializzo il monitoring 
            ManagementScope scope = new ManagementScope("root\\CIMV2");
            scope.Options.EnablePrivileges = true;

            try
            {
                WqlEventQuery query;

                query = new WqlEventQuery();
                query.EventClassName = "__InstanceDeletionEvent";
                // WITHIN 3 seconds makes WMI poll for changes, so an event can arrive up to about
                // three seconds after the device change.
                query.WithinInterval = new TimeSpan(0, 0, 3);
                query.Condition = @"TargetInstance ISA 'Win32_USBControllerdevice'";
                wdelete = new ManagementEventWatcher(scope, query);
                wdelete.EventArrived += new EventArrivedEventHandler(USBRemoved);
                wdelete.Start();

                query = new WqlEventQuery();
                query.EventClassName = "__InstanceCreationEvent";
                query.WithinInterval = new TimeSpan(0, 0, 3);
                query.Condition = @"TargetInstance ISA 'Win32_USBControllerdevice'";
                winsert = new ManagementEventWatcher(scope, query);
                winsert.EventArrived += new EventArrivedEventHandler(USBAdded);
                winsert.Start();

                // The flag is read after both watchers are running, so the starting state is known
                // before any event compares against it; if setup throws, the flag stays false.
                m_connected = Connected;
            }
            catch (Exception e)
            {
                m_log.Error(e.Message, e);
                if (winsert != null) winsert.Stop();
                if (wdelete != null) wdelete.Stop();
            }
        }

        void USBAdded(object sender, EventArgs e)
        {
            // The lock serializes callbacks from the two watchers, which arrive on other threads;
            // delegates run inside the lock, so a slow handler delays the next event.
            lock (this)
            {
                // While connected, further USB insertions are ignored without a query.
                if (m_connected) return;
                m_connected = Connected;
                Connect r = routineConnect;
                if (m_connected && r != null) r();
            }
        }

        void USBRemoved(object sender, EventArgs e)
        {
            lock (this)
            {
                if (!m_connected) return;
                m_connected = Connected;
                Connect r = routineDisconnect;
                if (!m_connected && r != null) r();
            }
        }

        void Stop()
        {
            try
            {
                if (winsert != null) winsert.Stop();
                if (wdelete != null) wdelete.Stop();
            }
            catch (Exception) { }
        }
    }
}
