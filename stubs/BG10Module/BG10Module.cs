// Stand-in for the BG10 camera power switch module (a bus device): port states are kept in memory.
using System.Collections.Generic;
using melvania.lib.Interfaces;

namespace norlania.hwlib.modulebb
{
    public class BG10Module : ICameraSwitch
    {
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
        }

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
