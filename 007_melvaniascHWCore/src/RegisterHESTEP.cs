namespace melvania.sc.HWCore
{
    /// <summary>
    /// Hall sensor step register of a motor axis: the phase the hall sensors report.
    /// </summary>
    public class RegisterHESTEP : ADCRegister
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

        public CSRFieldRO HALL;

        public RegisterHESTEP(ADCRegisters mm, string name, uint offset)
            : base(mm, name, offset)
        {
            HALL = new CSRFieldRO(this, "HALL", 0, 3);
        }

        public HallPhase Phase
        {
            get { return (HallPhase)HALL.HValue; }
        }
    }
}
