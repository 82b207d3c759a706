// Stand-in for the BG10 camera power switch module (a bus device): port states are kept in memory; port 40 powers
// the stand-in camera (stubs/libv4l2) where /sys/class/video4linux is a writable private mount.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using melvania.lib.Interfaces;

namespace norlania.hwlib.modulebb
{
    public class BG10Module : ICameraSwitch
    {
        private const string ClassDir = "/sys/class/video4linux";
        private readonly HashSet<byte> m_portsOn = new HashSet<byte>();

        public bool Ready { get; private set; }

        public string FMID { get { return "BG10"; } }
        public int MHR { get { return 1; } }
        public int FSID { get { return 1; } }
        public int FirmwareVersion { get { return 1; } }
        public int CPU { get { return 0; } }
        public int SN { get { return 1; } }

        public bool Init()
        {
            return Open();
        }

        public bool Open()
        {
            Ready = true;
            return true;
        }

        public void Close()
        {
            Ready = false;
        }

        public void InitializeHardware()
        {
            Open();
        }

        public bool CheckHardwarePresense()
        {
            return true;
        }

        public bool Ping()
        {
            return Ready;
        }

        public bool RST()
        {
            Reset();
            return true;
        }

        public void Reset()
        {
            m_portsOn.Clear();
        }

        public void SetPortState(byte _port, byte _on)
        {
            if (_on != 0)
                m_portsOn.Add(_port);
            else
                m_portsOn.Remove(_port);
            if (_port == 40)
                PowerCamera(_on != 0);
        }

        // The camera's class entry links to its device under /sys/devices, as the kernel makes it on power-up.
        private static void PowerCamera(bool _on)
        {
            if (!PrivateMount() || !Directory.Exists("/sys/devices"))
                return;
            string dev = Directory.GetDirectories("/sys/devices", "video0", SearchOption.AllDirectories).FirstOrDefault();
            unlink(ClassDir + "/video0");
            if (_on && dev != null)
                symlink("../.." + dev.Substring(4), ClassDir + "/video0");
        }

        private static bool PrivateMount()
        {
            if (!Directory.Exists(ClassDir))
                return false;
            string[] best = null;
            foreach (string l in File.ReadAllLines("/proc/self/mounts"))
            {
                string[] f = l.Split(' ');
                if ((ClassDir + "/").StartsWith(f[1].TrimEnd('/') + "/") && (best == null || f[1].Length >= best[1].Length))
                    best = f;
            }
            return best != null && best[2] != "sysfs" && best[3].StartsWith("rw");
        }

        [DllImport("libc")]
        private static extern int symlink(string _target, string _link);

        [DllImport("libc")]
        private static extern int unlink(string _path);

        public void SetPortStateOn(byte _port)
        {
            SetPortState(_port, 1);
        }

        public void SetPortStateOff(byte _port)
        {
            SetPortState(_port, 0);
        }
    }
}
