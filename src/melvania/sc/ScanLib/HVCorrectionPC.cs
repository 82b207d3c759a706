namespace melvania.sc.ScanLib
{
    /// <summary>
    /// The receiver high-voltage temperature correction data of the calibration file.
    /// </summary>
    public class HVCorrectionPC : AggregateFunctionalBlock
    {
        public double T0, A, B;
        public int HV_V0;
        public bool HasAutoMode, Auto;

        public override void Init()
        {
            FBlockSInitialized = true;
        }
    }
}
