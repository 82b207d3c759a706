/*
 * Flags overheat when any of at most the first three readings reaches CriticalTemperature; later
 * readings are ignored.
 */
namespace melvania.sc.SurphBridge
{
	public class Overheat
	{
    public static double CriticalTemperature=70.0;  

		private Overheat()
		{
		}

    static public bool Check(double[] trm)
    {
      int range=trm.Length;
      if (range>3) range=3;

      for(int i=0; i<range; i++)
        if (trm[i]>=CriticalTemperature) return true;

      return false;
    }
	}
}
