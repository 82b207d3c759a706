/*
 * Exception holding a copy of at most the first three readings and the CriticalTemperature in
 * force when it was created, so later changes to the limit do not alter it.
 */
using System;

namespace melvania.sc.SurphBridge
{
	public class OverheatException : System.ApplicationException
	{
		public double [] Temperature;
		public double CriticalTemperature;

		public OverheatException(double[] trm):base("Overheat")
		{
			// save only three segments
			int range=trm.Length; if (range>3) range=3;
			Temperature=new double[range];
			Array.Copy(trm, Temperature, range);
			CriticalTemperature=Overheat.CriticalTemperature;
		}
	}
}
