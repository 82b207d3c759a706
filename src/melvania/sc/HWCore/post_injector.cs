namespace melvania.sc.HWCore
{
    /// <summary>
    /// The test patterns of the main FPGA's XTEST register.
    /// </summary>
    public static class post_injector
    {
        public enum TEST_t
        {
            XTEST2 = 0x5a5a,
            XTEST3and = 0xa5a5
        }
    }
}
