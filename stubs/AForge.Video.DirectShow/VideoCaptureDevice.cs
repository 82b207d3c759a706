// Stand-in for AForge.Video.DirectShow (Windows DirectShow capture device): there is no DirectShow here, so a device has no
// capabilities, raises no frames and reads or sets no camera property.
using System;

namespace AForge.Video.DirectShow
{
    public enum CameraControlProperty
    {
        Exposure
    }

    [Flags]
    public enum CameraControlFlags
    {
        None = 0,
        Auto = 1,
        Manual = 2
    }

    public class VideoCaptureDevice
    {
        public VideoCaptureDevice(string deviceMoniker)
        {
            Source = deviceMoniker;
            VideoCapabilities = new VideoCapabilities[0];
            SnapshotCapabilities = new VideoCapabilities[0];
        }

        public event NewFrameEventHandler NewFrame;
        public event VideoSourceErrorEventHandler VideoSourceError;
        public event PlayingFinishedEventHandler PlayingFinished;

        public string Source { get; private set; }

        public VideoCapabilities[] VideoCapabilities { get; private set; }

        public VideoCapabilities[] SnapshotCapabilities { get; private set; }

        public VideoCapabilities VideoResolution { get; set; }

        public VideoCapabilities SnapshotResolution { get; set; }

        /// <summary>
        /// Does nothing in this stub, so NewFrame is never raised; the AForge class starts a
        /// capture thread that raises NewFrame for each frame.
        /// </summary>
        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void SimulateTrigger()
        {
        }

        public bool GetCameraPropertyRange(CameraControlProperty property, out int minValue, out int maxValue, out int stepSize,
            out int defaultValue, out CameraControlFlags controlFlags)
        {
            minValue = maxValue = stepSize = defaultValue = 0;
            controlFlags = CameraControlFlags.None;
            return false;
        }

        public bool GetCameraProperty(CameraControlProperty property, out int value, out CameraControlFlags controlFlags)
        {
            value = 0;
            controlFlags = CameraControlFlags.None;
            return false;
        }

        public bool SetCameraProperty(CameraControlProperty property, int value, CameraControlFlags controlFlags)
        {
            return false;
        }
    }
}
