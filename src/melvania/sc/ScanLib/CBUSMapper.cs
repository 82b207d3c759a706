namespace melvania.sc.ScanLib
{
    /// <summary>
    /// The CBUS side of a module set under construction, handed to every CBUS builder.
    /// </summary>
    public class CBUSMapper
    {
        public readonly ModuleManager Manager;

        public CBUSMapper(ModuleManager mm)
        {
            Manager = mm;
        }
    }
}
