namespace melvania.sc.HWCore
{
    /// <summary>
    /// Hall sensor step register of a motor axis: the phase the hall sensors report.
    /// </summary>
    public class RegisterHESTEP
    {
        public enum HallPhase
        {
            Phase0,
            Phase1,
            Phase2,
            Phase3,
            Phase4,
            Phase5
        }
    }
}
