/*
 * Holds one TML parameter and its integer value, and translates between TmlParam values and their
 * text names using a fixed lookup table.
 */
using System;

using melvania.sc.DspInfo;

namespace melvania.sc.Deflection
{
    public class TmlSetup
    {
        public TmlParam Param;
        public int Value;

        public TmlSetup(TmlParam p, int v)
        {
            Param = p;
            Value = v;
        }

        #region ParamTable

        /// <summary>
        /// Alternates an enum value and its name. Both lookups read pairs, advancing the index
        /// twice per pass.
        /// </summary>
        static object[] Params =
        {
            // ENUM			String
	        //===============    ==================
	        TmlParam.KPP,		"KPP", 
	        TmlParam.SFTKPP,	"SFTKPP", 
	        TmlParam.KIP,		"KIP", 
	        TmlParam.SFTKIP,	"SFTKIP", 
	        TmlParam.KDP,		"KDP", 
	        TmlParam.SFTKDP,	"SFTKDP", 
	        TmlParam.KDFP,		"KDFP", 
	        TmlParam.SATP,		"SATP", 
	        TmlParam.SATS,		"SATS", 
	        TmlParam.IMAXP,		"IMAXP", 
	        TmlParam.IMAXS,		"IMAXS", 
	        TmlParam.POSOKLIM,	"POSOKLIM", 
	        TmlParam.TONPOSOK,	"TONPOSOK"
        };
        #endregion // ParamTable

        #region Static methods

        /// <summary>
        /// Returns null for a parameter missing from the table.
        /// </summary>
        public static string NameByParam(TmlParam p)
        {
            object[] t = Params;
            for (int i = 0; i < t.Length; i+=1)
            {
                if((TmlParam)t[i] == p) return (string)t[i+1];

                i += 1;
            }
            return null;
        }

        /// <summary>
        /// The name match is exact and case-sensitive. An unknown name returns 0, which GetTmlSetup
        /// treats as not found.
        /// </summary>
        public static TmlParam ParamByName(string n)
        {
            object[] t = Params;
            for (int i = 0; i < t.Length; i += 1)
            {
                if(n == (string)t[i+1]) return (TmlParam)t[i];
                i += 1;
            }
            return 0;
        }
        #endregion // Static methods
    }
}
