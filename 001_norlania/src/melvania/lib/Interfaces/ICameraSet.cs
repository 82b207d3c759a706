using System.Collections.Generic;

namespace melvania.lib.Interfaces
{
    public interface ICameraSet : IHWCamera
    {
        int NumCameras { get; }
        IDMMCamera GetCamera(int num);
        List<string> GetCameraNames();
        void CameraOn(int ind);
        void CameraOff(int ind);
        bool MakeShot(int ind, string fn);
        int GetNFrame(int ind);
        void SetNFrame(int ind, int nf);
        bool SaveAllFrames { get; set; }
        bool CameraAvailable { get; }
    }
}
