/*
 * Turns a BatteryInfo snapshot into readable text. BatteryInfoToList builds one line per fact,
 * ListInfoToString joins the lines, and BatteryInfoToString chains the two.
 */
namespace melvania.lib.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    public static class BatteryStatic
    {
        public static List<string> BatteryInfoToList(BatteryInfo bi)
        {
            List<string> rinf = new List<string>();
            // An unavailable battery yields a single line, and no other field is read.
            if (!bi.Available)
                rinf.Add("BATTERY: * disconnected *");
            else
            {
                string s= "BATTERY: * connected *";
                if (bi.InUse) s += " In use: supplies power to the Scanner.";
                else s += " Not in use.";
                if (bi.Calibrated) s += " Calibrated.";
                else s += " Not calibrated.";
                rinf.Add(s);
                rinf.Add(String.Format("SerialNumber={0}", bi.SerialNumber));
                // Time to empty is listed only while the battery powers the scanner. It is divided
                // by 60 to give the minutes the label shows.
                if (bi.InUse) rinf.Add(String.Format("TimeToEmpty={0:F1} minutes", bi.TimeToEmpty / 60));
                // Fractions become whole percents by truncation, so a gauge of 0.987 prints 98%.
                rinf.Add(String.Format("Battery charge level={0}%", (int)(bi.Gauge * 100)));
                rinf.Add(String.Format("Battery capacity={0}% of new battery", (int)(bi.WearOff * 100)));
                // Dividing by 3600 gives the watt-hours in the label, so Energy is read as
                // watt-seconds.
                rinf.Add(String.Format("Energy={0:F1}Watt Hours", bi.Energy / 3600));
                rinf.Add(String.Format("Temperature={0:F1}C", bi.Temperature));
                rinf.Add(String.Format("Voltage={0:F3}V", bi.Voltage));
                rinf.Add(String.Format("Current={0:F3}A", bi.Current));
                rinf.Add(String.Format("CycleCount={0}", bi.CycleCount));
            }
            return rinf;
        }

        public static string ListInfoToString(List<string> _lstr)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string s in _lstr)
                sb.Append(s + Environment.NewLine);
            return sb.ToString();
        }

        public static string BatteryInfoToString(BatteryInfo bi)
        {
            return ListInfoToString(BatteryInfoToList(bi));
        }

    }
}
