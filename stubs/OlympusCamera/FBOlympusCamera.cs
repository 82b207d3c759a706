// Stand-in for the Olympus camera behind the hardware switch (a device): each shot writes a small generated JPEG.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using melvania.lib.Interfaces;

namespace melvania.sc.HWCameras
{
    public class FBOlympusCamera : FBCameraBase
    {
        private readonly string m_name;
        private string m_folder;
        private CameraParams m_params;
        private List<string> m_shots = new List<string>();
        private List<string> m_files = new List<string>();
        private CameraStatus m_status = CameraStatus.NOCAMERA;

        public FBOlympusCamera(string name)
        {
            m_name = name;
        }

        public override string name()
        {
            return m_name;
        }

        public override string Id
        {
            get { return m_name; }
        }

        public override double DirAngle { get; set; }

        public override void PrepareCameraForScan(string _folder)
        {
            m_folder = _folder;
            m_shots = new List<string>();
            m_files = new List<string>();
        }

        public override bool CheckCameraOn()
        {
            return true;
        }

        public override bool MakeShot(double _angle)
        {
            string fn = Path.Combine(m_folder, string.Format("img{0}_{1:D3}.jpg", m_name, m_files.Count + 1));
            using (var bmp = new Bitmap(64, 48))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.Clear(Color.FromArgb((int)(_angle * 255 / 360) & 255, 128, 64));
                if (m_params != null)
                    bmp.RotateFlip(m_params.RotateFlip);
                bmp.Save(fn, ImageFormat.Jpeg);
            }
            m_shots.Add(string.Format("{0}:{1:F3}:{2}:{3}:", DateTime.Now.Ticks / 10000000, _angle, Path.GetFileName(fn), m_name));
            m_files.Add(fn);
            return true;
        }

        public override CameraStatus UpdateCameraStatus()
        {
            return m_status = CameraStatus.OLYMPUS;
        }

        public override CameraStatus GetCameraStatus()
        {
            return m_status;
        }

        public override void SetParameters(CameraParams _cPars)
        {
            m_params = _cPars;
        }

        public override void SetStopRequest()
        {
        }

        public override List<string> FinishSeries(out List<string> _files)
        {
            _files = m_files;
            return m_shots;
        }

        public override bool CheckHardwarePresence()
        {
            return FBHardwarePresent = true;
        }

        public override void InitializeHardware()
        {
            UpdateCameraStatus();
        }
    }
}
