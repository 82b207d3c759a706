namespace melvania.lib.Streaming
{
    /// <summary>
    /// Scan tags: hundreds digit 1 = calibration, tens digit = pass, units digit 4 = work data,
    /// any other = calibration. A calibration tag minus 1 stays a calibration tag.
    /// </summary>
    public static class RecTypes
    {
        public static RecType WorkTypeMFC(int pass)
        {
            return (RecType)(10 * pass + 4);
        }

        public static RecType WorkPrecomputed(int pass)
        {
            return (RecType)(200 + 10 * pass + 4);
        }

        public static RecType CalibTypeMFC(int pass, bool start)
        {
            return (RecType)(100 + 10 * pass + (start ? 1 : 8));
        }

        public static RecType CalibTypePrecomputed(int pass, bool start)
        {
            return (RecType)(100 + 10 * pass + (start ? 6 : 9));
        }
    }
}
