/*
 * Keeps a registry of thermometers without duplicates. GetThermo reads every sensor and returns
 * one temperature per sensor, in registration order.
 */
using System.Collections.Generic;
using System.Linq;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// The scanner's thermometers, in the order they were registered.
    /// </summary>
    public class TSManager
    {
        private readonly List<FBTSensor> m_Sensors = new List<FBTSensor>();

        public void AddSensor(TSensor role, FBTSensor ts)
        {
            // The role is set before the duplicate check, so a sensor that is already registered
            // still gets the new role.
            ts.Role = role;
            AddSensor(ts);
        }

        public void AddSensor(FBTSensor ts)
        {
            if (!m_Sensors.Contains(ts))
                m_Sensors.Add(ts);
        }

        public double[] GetThermo()
        {
            return m_Sensors.Select(s => s.GetTemperature()).ToArray();
        }
    }
}
