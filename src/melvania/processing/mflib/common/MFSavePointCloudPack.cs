namespace melvania.processing.mflib.common
{
    /// <summary>
    /// Point cloud export: format ("btx..." for the gridded BTX file, else PTB), file name, share of
    /// points kept (PTBPercent, a fraction) and its cap, PTB resolution in um, BTX sparsing.
    /// Result is the closed writer handed to EndProcess.
    /// </summary>
    public class MFSavePointCloudPack : IMFParamsPack, IResultContainer
    {
        public string Fmt = "ptb";
        public string Name;
        public double PTBMaxNPoints = 1e12;
        public double PTBPercent = 1;
        public double PTBRes = 1;
        public int HorSparse = 1;
        public double VerSparse = 1;
        public bool VOnGrid;
        public object Result;

        public void EndProcess(object result)
        {
            Result = result;
        }
    }
}
