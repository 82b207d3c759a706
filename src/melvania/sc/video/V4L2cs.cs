using System.Runtime.InteropServices;

namespace melvania.sc.video
{
	/// <summary>
	/// Tells which member of a frame size enumeration result holds valid data.
	/// </summary>
	public enum v4l2_frmsizetypes
	{
		V4L2_FRMSIZE_TYPE_DISCRETE = 1,
		V4L2_FRMSIZE_TYPE_CONTINUOUS = 2,
		V4L2_FRMSIZE_TYPE_STEPWISE = 3
	}


	public struct v4l2_frmsize_discrete
	{
		public uint width;      /* Frame width [pixel] */
		public uint height;     /* Frame height [pixel] */
	}
	public struct v4l2_frmsize_stepwise
	{
		public uint min_width;  /* Minimum frame width [pixel] */
		public uint max_width;  /* Maximum frame width [pixel] */
		public uint step_width; /* Frame width step size [pixel] */
		public uint min_height; /* Minimum frame height [pixel] */
		public uint max_height; /* Maximum frame height [pixel] */
		public uint step_height;/* Frame height step size [pixel] */
	}

	public struct v4l2_frmivalenum
	{
		public uint index;      /* Frame format index */
		public uint pixel_format;/* Pixel format */
		public uint width;      /* Frame width */
		public uint height;     /* Frame height */
		public uint type;    /* Frame size type the device supports. */
		/// <summary>
		/// Private, so frame interval limits are not readable from managed code.
		/// </summary>
		v4l2_frmival_stepwise stepwise;
		
		/// <summary>
		/// Fixed buffers need the project to be compiled with unsafe code enabled.
		/// </summary>
		public unsafe fixed uint reserved[2]; /* Reserved space for future use */
	}


	public struct v4l2_frmival_stepwise
	{
		public v4l2_fract min;  /* Minimum frame interval [s] */
		public v4l2_fract max;  /* Maximum frame interval [s] */
		public v4l2_fract step; /* Frame interval step size [s] */
	}


	public struct v4l2_fract
	{
		public uint numerator;
		public uint denominator;
	}
	/// <summary>
	/// The trailing buffer pads the struct so the native call can write a format union larger than
	/// the pixel format.
	/// </summary>
	public struct v4l2_format
	{
		public int type;
		private int align; // the format union is 8-byte aligned in a 64-bit process
		public v4l2_pix_format pix;
		/// <summary>
		/// 168 bytes follow the pixel format part; changing the size alters the struct size passed
		/// to native code.
		/// </summary>
		public unsafe fixed byte rest[168];
	}
	public struct v4l2_pix_format
	{
		public int width;                   
		public int height;                  
		public int pixelformat;             
		public int field;                   
		public int bytesperline;            
		public int sizeimage;               
		public int colorspace;              
		public int priv;
	}

	/// <summary>
	/// Field order and fixed array sizes must match the native capability layout; reordering breaks
	/// interop.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public unsafe struct  VideoCapability
	{
		public fixed byte driver[16];
		public fixed byte card[32];
		public fixed byte bus_info[32];

		public uint version;
		public uint capabilities;
		public fixed uint reserved[4];
	}

	/// <summary>
	/// Capability bits are combined; test with a bitwise AND against the capabilities field.
	/// </summary>
	public enum V4L2_CAP : uint
	{
		VIDEO_CAPTURE        = 0x00000001,      // Is a video capture device
		VIDEO_OUTPUT         = 0x00000002,      // Is a video output device
		VIDEO_OVERLAY        = 0x00000004,      // Can do video overlay
		VBI_CAPTURE          = 0x00000010,      // Is a raw VBI capture device
		VBI_OUTPUT           = 0x00000020,      // Is a raw VBI output device
		SLICED_VBI_CAPTURE   = 0x00000040,      // Is a sliced VBI capture device
		SLICED_VBI_OUTPUT    = 0x00000080,      // Is a sliced VBI output device
		RDS_CAPTURE          = 0x00000100,      // RDS data capture
		VIDEO_OUTPUT_OVERLAY = 0x00000200,      // Can do video output overlay
		HW_FREQ_SEEK         = 0x00000400,      // Can do hardware frequency seek
		RDS_OUTPUT           = 0x00000800,      // Is an RDS encoder
		
		VIDEO_CAPTURE_MPLANE = 0x00001000,      // Is a video capture device that supports multiplanar formats
		VIDEO_OUTPUT_MPLANE  = 0x00002000,      // Is a video output device that supports multiplanar formats
			
		TUNER                = 0x00010000,      // has a tuner
		AUDIO                = 0x00020000,      // has audio support
		RADIO                = 0x00040000,
		MODULATOR            = 0x00080000,
		
		READWRITE            = 0x01000000,      // read/write systemcalls
		ASYNCIO              = 0x02000000,      // async I/O
		STREAMING            = 0x04000000       // streaming I/O ioctls
	}




	/// <summary>
	/// Only the stepwise layout is declared; a discrete result is read from its first two fields as
	/// width and height.
	/// </summary>
	public struct v4l2_frmsizeenum
	{
		public uint index;
		public uint pixel_format;
		public uint type;       /* enum v4l2_frmsizetypes */
		public  v4l2_frmsize_stepwise stepwise;
		
		unsafe fixed uint reserved[2];/* Reserved space for future use */
	}


	public struct v4l2_crop
	{
		public int type;
		public v4l2_rect c;
	}

	public struct v4l2_cropcap
	{
		public int type; 
		public v4l2_rect bounds;
		public v4l2_rect defrect;
		public v4l2_fract pixelaspect;
	}

	public struct v4l2_fmtdesc
	{
		public uint index;             /* Format number      */
		public uint type;              /* buffer type        */
		public uint flags;
		/// <summary>
		/// Fixed-length byte text, not guaranteed to be read as a managed string without trimming
		/// at the first zero byte.
		/// </summary>
		public unsafe fixed byte description[32];   /* Description string */
		public uint pixelformat;       /* Format fourcc      */
		public unsafe fixed uint reserved[4];
	}

}
