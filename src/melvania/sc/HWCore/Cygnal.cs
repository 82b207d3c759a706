using System;
using System.Collections.Generic;

using melvania.lib.HWEnv;

namespace melvania.sc.HWCore
{
    /// <summary>
    /// The ADC channels of the stations' Cygnal controllers that the builders list as supply
    /// voltages (U) and currents (I). The lists live as long as the module set; Clear empties them.
    /// </summary>
    public static class Cygnal
    {
        private static readonly List<CygnalADC> s_U = new List<CygnalADC>();
        private static readonly List<CygnalADC> s_I = new List<CygnalADC>();

        public static IList<CygnalADC> U
        {
            get { return s_U.AsReadOnly(); }
        }

        public static IList<CygnalADC> I
        {
            get { return s_I.AsReadOnly(); }
        }

        public static void AddU(CygnalADC adc)
        {
            lock (s_U)
                s_U.Add(adc);
        }

        public static void AddI(CygnalADC adc)
        {
            lock (s_I)
                s_I.Add(adc);
        }

        public static void Clear()
        {
            lock (s_U)
                s_U.Clear();
            lock (s_I)
                s_I.Clear();
        }

        /// <summary>
        /// Reads and logs every channel; a station that does not answer is logged and skipped.
        /// </summary>
        public static void DumpAll()
        {
            Dump("U", s_U, "V");
            Dump("I", s_I, "A");
        }

        private static void Dump(string kind, List<CygnalADC> list, string unit)
        {
            CygnalADC[] all;
            lock (list)
                all = list.ToArray();
            foreach (CygnalADC adc in all)
            {
                try
                {
                    HWEnv.WriteLine("Cygnal {0} {1} ch{2}: {3:G6} {4}", kind, adc.Name, adc.Channel, adc.Read(), unit);
                }
                catch (Exception e)
                {
                    HWEnv.WriteErrorLine("Cygnal {0} {1} ch{2}: {3}", kind, adc.Name, adc.Channel, e.Message);
                }
            }
        }
    }
}
