using System;

namespace melvania.sc.ScanLib
{
    public enum TSensor
    {
        Undefined,
        InsideBoot
    }

    /// <summary>
    /// A thermometer on a CBUS station; the station returns its reading through RDAT.
    /// </summary>
    public abstract class FBTSensor : CBUSFunctionalBlock
    {
        public TSensor Role = TSensor.Undefined;

        public FBTSensor(CBUSStation st) : base(st)
        {
        }

        /// <summary>Degrees Celsius.</summary>
        public abstract double GetTemperature();

        /// <summary>
        /// A role name of the calibration file; an unknown or empty name is Undefined.
        /// </summary>
        public static TSensor TSensorRoleFromString(string role)
        {
            TSensor ts;
            return Enum.TryParse(role, true, out ts) ? ts : TSensor.Undefined;
        }
    }
}
