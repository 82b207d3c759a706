namespace melvania.sc.HWCore
{
    /// <summary>
    /// A BA board whose converter code is loaded over the board bus (BA87/BA88).
    /// </summary>
    public class BA_BBUS_Module : LVDSModule
    {
        public FBBA87Download FbDownloadEnable;

        public BA_BBUS_Module(IMCBspModule mbsp, BAVersion ver)
            : base(mbsp, ver)
        {
        }
    }
}
