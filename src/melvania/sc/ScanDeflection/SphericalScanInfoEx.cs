/*
 * Adapts a SphericalScanData object to ISphericalInfoProvider. Most members read or write through
 * to that object. StartAngle and Sector recompute pan bounds from its areas and pan speed on every
 * read. A locally set, nonzero data length overrides the object's own length and also changes
 * Time0. ChkZero is stored only here.
 */
using melvania.lib.Interfaces;
using norlania.lib.math.scan;
using melvania.lib.Gen;
using norlania.lib.math;

namespace melvania.sc.ScanDeflection
{
    /// <summary>
    /// This implementation of ISphericalInfoProvider interface is built around the C# data
    /// structure, which can be transmitted to the c++ Scanner.dll.
    /// This means that for a given scan we should know the about speed effects because it is not
    /// permissible anymore to change the density.
    /// </summary>
    public class SphericalScanInfoEx : ISphericalInfoProvider
    {
        /// <summary>
        /// Most properties read this field, so a null passed to the constructor only fails when one
        /// of them is first read.
        /// </summary>
        SphericalScanData m_data;
        /// <summary>
        /// Non zero drastically reduces the data to film
        /// </summary>
        long m_dataLength;
        bool m_ChkZero;

        public SphericalScanInfoEx( SphericalScanData _dat)
        {
            m_data = _dat;
        }

        /// <summary>
        /// The first pan to be simulated
        /// </summary>
        public double StartAngle 
        {
            get
            {
                
                double panmin, panmax, obmin,obmax;

                // Bounds are computed on each read, so a PanSpeed set through this object affects
                // the next StartAngle.
                SphericalScanData.GetPictureBounds( m_data.m_areas,
                    m_data.HSpeed,
                    false,
                    out panmin, out panmax, out obmin, out obmax
                    );
                return panmin;
            }
        }

        public  double MirrorSpeed
        {
            // MirrorSpeed maps to VSpeed and PanSpeed to HSpeed; setters write into the object
            // passed to the constructor, so its other holders see the change.
            get { return this.m_data.VSpeed; }
            set { this.m_data.VSpeed= value; }
        }

        public  double PanSpeed
        {
            get { return this.m_data.HSpeed; }
            set { this.m_data.HSpeed = value; }
        }

        public  double Sector 
        {
            get
            { 
                double panmin, panmax, obmin,obmax;

                SphericalScanData.GetPictureBounds( m_data.m_areas,
                    m_data.HSpeed,
                    true,
                    out panmin, out panmax, out obmin, out obmax
                    );
                // Differs from StartAngle by passing true as the flag; bounds of 10 and 350 give a
                // sector of 340.
                return panmax - panmin;
            }

        }

        public  bool ChkZero  
        { 
            get
            { 
                return this.m_ChkZero; 
            }
            set
            { 
                this.m_ChkZero = value; 
            }
        }

        public  long DataLength 
        { 
            get
            {
                // A set override wins even when the wrapped data reports a different length.
                if( this.m_dataLength != 0)
                {
                    return this.m_dataLength;
                }
                return this.m_data.DataLength;
            }
            set
            {
                this.m_dataLength = value;
            }
        }

        public  double Time0 
        { 
            get
            {
                if( this.m_dataLength != 0)
                {
                    // With an override of 1,000,000 and BytesPerSec of 500,000 this returns 2.
                    return this.m_dataLength / m_data.BytesPerSec;
                }
                return m_data.Time;
            }
        }

        public  double VRes 
        {
            get { return m_data.VDens; }
        }

        public  double HRes 
        {
            get { return m_data.HDens; }
        }

        public PanCheckOptions CheckPan
        {
            get
            {
                return m_data.CheckPan;
            }
        }

        public bool UseAbsoluteAzimuth
        {
            get { return this.m_data.UseAbsoluteAzimuth; }
        }

        public bool UseParkingPosition
        {
            get { return this.m_data.UseParkingPosition; }
        }

        public int ParkingPosition
        {
            get
            {
                return this.m_data.ParkingPosition;
            }
        }

    }
}
