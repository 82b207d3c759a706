namespace melvania.sc.ScanLib
{
    public enum ModulationFilterMode
    {
        Custom
    }

    public class FBModulation : CBUSFunctionalBlock
    {
        public readonly ModulationFilterMode FilterMode;

        public FBModulation(CBUSStation st, ModulationFilterMode mode) : base(st)
        {
            FilterMode = mode;
        }
    }
}
