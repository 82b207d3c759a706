namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A laser driver on a CBUS station: On/Off write the station's laser enable parameter.
    /// </summary>
    public class FBLaser : CBUSFunctionalBlock, ILaser
    {
        public const int PRM_LASER_ENABLE = 0x1F;

        public FBLaser(CBUSStation st) : base(st)
        {
        }

        public bool IsOn { get; private set; }

        public void On()
        {
            Station.WPRM(PRM_LASER_ENABLE, 1);
            IsOn = true;
        }

        public void Off()
        {
            Station.WPRM(PRM_LASER_ENABLE, 0);
            IsOn = false;
        }
    }
}
