/*
 * Declares the settings, status records and hardware contracts shared by the scanner's camera and
 * deflection code. These include a serializable camera-settings class with a matching interface, a
 * battery status struct, camera mode and status enums, and interfaces for motor axes, encoders, a
 * camera switch and two camera kinds. Types marked DataContract are handled by
 * System.Runtime.Serialization's data contract serializers, which include only members marked
 * DataMember. IAzimuthAxis and IMirrorAxis both extend IMotorAxis. IDeflectionModuleManager
 * returns one of each, and IDeflectionScan exposes the mirror axis together with its encoder data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;
using norlania.lib.system;
using norlania.lib.math.scan;

namespace melvania.lib.Interfaces
{
    /// <summary>
    /// The data contract serializer writes and reads only the members marked DataMember, so a
    /// property added without the attribute is not saved or restored with the settings.
    /// </summary>
    [DataContract]
    public class CameraParams : ICameraParams
    {
        [DataMember]
        public bool MakeSeriesBeforeScan { get; set; }
        /// <summary>
        /// TWait is an int here but a double on ICameraHelper, so any code copying between the two
        /// converts the value.
        /// </summary>
        [DataMember]
        public int TWait { get; set; } // meanwhile may be a segment size
        [DataMember]
        public int OptimalBrightness { get; set; } // percent
        [DataMember]
        public int HorizontalStep { get; set; } // deg
        [DataMember]
        public bool ForceHorizontalStep { get; set; }
        [DataMember]
        public bool ConnectEveryShot { get; set; }
        [DataMember]
        public bool AdjustEveryShot { get; set; }
        /// <summary>
        /// RotateFlipType is the System.Drawing enum that combines a rotation in 90-degree steps
        /// with an optional flip.
        /// </summary>
        [DataMember]
        public RotateFlipType RotateFlip { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, and since every property here is a bool, int or
        /// enum, the copy and the original share no mutable state.
        /// </summary>
        public CameraParams Clone() { return (CameraParams)MemberwiseClone(); }
    }

    /// <summary>
    /// As a struct, BatteryInfo is copied whole on assignment or when passed by value, so changing
    /// a copy leaves the source untouched.
    /// </summary>
    [DataContract]
    public struct BatteryInfo
    {
        [DataMember]
        public bool Available;
        [DataMember]
        public bool InUse;
        [DataMember]
        public bool Calibrated;
        [DataMember]
        public double TimeToEmpty;
        [DataMember]
        public double Energy;
        [DataMember]
        public double Temperature;
        [DataMember]
        public double Voltage;
        [DataMember]
        public double Current;
        [DataMember]
        public double Gauge;
        [DataMember]
        public double WearOff;
        [DataMember]
        public string SerialNumber;
        [DataMember]
        public int CycleCount;
        [DataMember]
        public bool BatteryStateChanged;
    }

    /// <summary>
    /// With Flags the values can be OR-ed together, and None is zero so that a test such as (mode
    /// &amp; CameraMode.Manual) != 0 works; for example Auto | FixedExposure is 0x05.
    /// </summary>
    [Flags()]
    public enum CameraMode { None = 0, Auto = 0x01, Manual = 0x02, FixedExposure = 0x04 }

    /// <summary>
    /// The explicit values 0 and 1 can be cast straight to the byte port parameters taken by
    /// ICameraSwitch.
    /// </summary>
    public enum CameraSetPorts { Camera0Port = 0, Camera1Port = 1 }
    /// <summary>
    /// These members carry no explicit values, so they are numbered from 0 in declaration order,
    /// and inserting one shifts the number of every member after it wherever the numeric value is
    /// stored.
    /// </summary>
    public enum CameraStatus { NOCAMERA, CAMERAOFF, OLYMPUS, MVISION, DMM1313Camera, Unavailable, NoModule, CommError, ModuleError, Switched, Absent }

    public interface IAzimuthAxis : IMotorAxis
    {
        double GetTimeEstimate(double lseg, double speed); // estimates time for lseg
        bool TryToCompletePass(int timeout);
        double GetZeroPanIndex();
        IEncoder AzimuthOutputEncoder { get; }
        IEncoder AzimuthInputEncoder { get; }
        int InputEncCircle { get; }
        int OutputEncCircle { get; }
        double LocateZeroMarkFun(bool bret);
        void SetZeroPositionEx();
        bool GetZeroPanIndexFound();
        bool MovePanTo(double ang);
        bool ParkScanner();
        string AbsPositionString { get; }

        void StartAzimuthRelative(double relAngle, double speed, double _acc);
        double AzimuthPositioningAccuracy { get; set; }
        double LocateZeroMark();
        void SetZeroPosition(double _pos);
        double GetParkingPosition();
        bool GetParkingPositionSpecified();
        bool WaitAxisReady();
    }

    // uses access to camera switch and assumes you can manage them
    public interface ICameraHelper
    {
        bool MakeSeriesBeforeScan { get; set; }
        int OptimalBrightness { get; set; } // percent
        bool ConnectEveryShot { get; set; }
        bool AdjustEveryShot { get; set; }

        /// <summary>
        /// This is a double here, while CameraParams and ICameraParams declare TWait as an int.
        /// </summary>
        double TWait { get; set; }
        double HAngle { get; set; } // deg
        int DefaultHAngle { get; }

        void CallBack(int msg);
        /// <summary>
        /// The delegate takes the same int message shape as CallBack(int) and as the write-only
        /// IHWCamera.CallBack property.
        /// </summary>
        void SetCallBack(Action<int> _act);
        bool IsSeriesRunning { get; }
        void SetStopRequest();
        void NewScan(string _scanname);
        bool ScanPhotoRequested { get; }
        
        CameraStatus UpdateCameras();
        CameraStatus CameraStatus { get; }
        List<string> MakeSeries(double pantarget, double[][] areas, out List<string> files);
    }

    /// <summary>
    /// The properties mirror those of CameraParams; the serializer reads the DataMember attributes
    /// on the concrete class, so the ones on the interface do not add members on their own.
    /// </summary>
    public interface ICameraParams
    {
        [DataMember]
        bool MakeSeriesBeforeScan { get; set; }
        [DataMember]
        int TWait { get; set; }
        [DataMember]
        int OptimalBrightness { get; set; } // percent
        [DataMember]
        int HorizontalStep { get; set; } // deg
        [DataMember]
        bool ForceHorizontalStep { get; set; }
        [DataMember]
        bool ConnectEveryShot { get; set; }
        [DataMember]
        bool AdjustEveryShot { get; set; }
        [DataMember]
        RotateFlipType RotateFlip { get; set; }
    }

    // virtual camera switch interface
    public interface ICameraSwitch
    {
        bool Init(); // false means something is wrong
        /// <summary>
        /// A port and an on value are passed as bytes, while SetPortStateOn and SetPortStateOff
        /// take only the port.
        /// </summary>
        void SetPortState(byte _port, byte _on);
        void Reset();
        bool Open();

        void Close();

        string FMID { get; } // FM
        int MHR { get; } // Model & HW version
        int FSID { get; } // FS
        int FirmwareVersion { get; }
        int CPU { get; }
        int SN { get; }

        bool Ready { get; }
        bool CheckHardwarePresense();
        void InitializeHardware();
        bool Ping();
        bool RST();
        void SetPortStateOff(byte _port);
        void SetPortStateOn(byte _port);
    }

    public interface IDMMCamera
    {
        /// <summary>
        /// The exposure range and the current value come back through out parameters, and the mode
        /// is the return value; because CameraMode is a flags enum, the result may combine several
        /// modes.
        /// </summary>
        CameraMode GetExposure(out int _min, out int _max, out int _val);
        bool SetExposure(int _val, CameraMode _manual);

        List<Size> GetResolutions();
        void SetResolution(Size sz);
        /// <summary>
        /// The timeout is an absolute DateTime deadline, not a duration, so callers pass a point in
        /// time.
        /// </summary>
        bool MakeShot(string _fname, System.Drawing.Imaging.ImageFormat _fmt, DateTime _timeoutTime, bool _saveFrames = false);
        string Name { get; }
        void Close();
        /// <summary>
        /// This overload takes three separate values, while the SetParams(CameraParams) overload
        /// below takes the whole settings object.
        /// </summary>
        void SetParams(bool _connectEveryScan, bool _adjustEveryShot, int _optBrightness);

        double HAngle { get; set; }
        int NFrame { get; set; }

        bool Initialize(string _path, int _num);
        void SetParams(CameraParams _params);
    }

    public interface IDeflectionModuleManager
    {
        IMirrorAxis GetMirrorAxis();
        IAzimuthAxis GetPanAxis();
    }

    public interface IDeflectionScan
    {
        void PowerDown(); // stops motors
        void StopMotorsWait();
        void PowerUp();

        void SpeedUp(ISphericalInfoProvider scaninfo);
        void AzimuthSpeedUp(ISphericalInfoProvider scaninfo);

        bool DetailedLog { get; set; }

        void AbortScan();
        void StopScan();
        IMirrorAxis MirrorAxis { get; }
        IEncoderData MEncoderData { get; }
    }

    public interface IEncoder
    {
        uint CurrentPosition { get; }
        void Reset();
        uint CountsPerRevolution { get; }

        void InitializeHardware(); // not sure if we need it outside. Needed for waiting init
        void ZeroCounter();
        void ZeroCounter2();
        string Name { get; }
        double TmlCircle { get; }
        int EncCircle { get; }
        void CheckIndexError(string ax);
        int NRevol();
        int Ecnt();

        bool HasSecondEncoderReadhead { get; }
        uint CurrentPosition2 { get; }
        double GetPosition();
        double GetPosition2();
        uint ZeroCnt();
        void SetIDXH(bool x);
        uint MROT();
        bool HardwareIndexEnabled { get; }
    }

    public interface IEncoderData
    {
        /// <summary>
        /// Both ints and a double are settable here, so any implementation holds this data as plain
        /// mutable state.
        /// </summary>
        double AXR { get; set; }
        int[] MarkerAngles { get; set; }
        int EncMirror { get; set; }
        int EncPan { get; set; }

        int SupportStart { get; set; }
        int SupportEnd { get; set; }
        bool EncHaveSupport { get; set; }
        int ZeroPanIndex { get; set; }
    }

    public interface IHWCamera
    {
        void PrepareCameraForScan(string _folder); // always call Connect, Prepare and finally Disconnect in order
        bool CheckCameraOn();
        bool MakeShot(double _angle);
        void Disconnect();
        CameraStatus UpdateCameraStatus();
        CameraStatus GetCameraStatus();
        
        double HAngle { get; set; }
        double DirAngle { get; set; }
        Action<int> CallBack { set; }

        void SetParameters(CameraParams _cPars);
        void SetStopRequest();

        List<string> FinishSeries(out List<string> _files); // we need them because internal logic doesn't work anymore
    }

    public interface IMirrorAxis : IMotorAxis
    {
        bool MirrorDownEnabled { get; }
        /// <summary>
        ///  Opens mirror to down position
        /// </summary>
        bool MirrorDown();
        /// <summary>
        /// SpeedUp takes a rate as a double and reports success as a bool, unlike
        /// IDeflectionScan.SpeedUp, which takes a scan-info provider and returns nothing.
        /// </summary>
        bool SpeedUp(double rps);
    }
}
