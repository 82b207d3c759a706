/*
 * One SSID mask: a network name, whether automatic connection may pick it, and whether it matches
 * exactly, the default, or as a prefix.
 */
using System.ComponentModel;

namespace norlania.lib.wifi
{
    public class SSID
    {
        private string m_name;
        private bool m_auto;

        [Browsable(true)]
        public string Name { get { return m_name; } set { m_name = value; } }

        [Browsable(true)]
        public bool Auto { get { return m_auto; } set { m_auto = value; } }

        [Browsable(true)]
        public bool Exact { get { return m_exact; } set { m_exact = value; } }

        private bool m_exact = true;
    }
}
