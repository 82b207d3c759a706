/*
 * Declares the abstract camera block that FBCameraHelper drives. Subclasses supply scan
 * preparation, the power check, per-angle shots, status polling and series finishing. This class
 * stores the horizontal step and the progress callback shared with the helper.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using melvania.lib.Interfaces;
using melvania.sc.ScanLib;

#endregion

namespace melvania.sc.HWCameras
{
    public abstract class FBCameraBase : FunctionalBlock, IHWCamera
    {
        #region Fields (1)

        private Action<int> _callBack;

        #endregion

        #region Methods (31)

        // Public methods (11) 

        public abstract void PrepareCameraForScan(string _folder);

        public abstract bool CheckCameraOn();

        public abstract bool MakeShot(double _angle);

        public abstract CameraStatus UpdateCameraStatus();

        public abstract CameraStatus GetCameraStatus();

        public double HAngle { get; set; }

        public abstract double DirAngle { get; set; }

        /// <summary>
        /// Receives integer progress codes. FBCameraHelper installs a do-nothing action outside
        /// emulation mode and replaces it through SetCallBack.
        /// </summary>
        public Action<int> CallBack
        {
            get
            {
                return _callBack;
            }
            set
            {
                _callBack = value;
            }
        }

        public abstract void SetParameters(CameraParams _cPars);

        public abstract void SetStopRequest();

        /// <summary>
        /// Implementations return the series records and hand back the saved file paths through the
        /// out parameter.
        /// </summary>
        public abstract List<string> FinishSeries(out List<string> _files);

        public virtual void Disconnect()
        {
        }

        #endregion Methods
    }
}
