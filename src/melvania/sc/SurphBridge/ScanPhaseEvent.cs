using System;


namespace melvania.sc.SurphBridge
{
	/// <summary>
	/// represents event data passed by scanner to application
	/// </summary>
	public class ScanPhaseEventArgs : System.EventArgs
	{
		public ScanPhaseEvent phaseEvt;
		public string message;
    public string scanname;

    /// <summary>
    /// Carries the phase, a message and the name of the scan it belongs to.
    /// </summary>
    public ScanPhaseEventArgs(ScanPhaseEvent et, string msg, string _scanname)
		{
			phaseEvt=et;
			message=msg;
      scanname = _scanname;

    }
	}

  /// <summary>
  /// represents event data passed by scanner to application
  /// </summary>
  public class ScanImageStatusEventArgs : System.EventArgs
  {
    public bool start;


    /// <summary>
    /// True when image capture starts, false when it ends.
    /// </summary>
    public ScanImageStatusEventArgs(bool _start)
    {
      start=_start;
    }
  }
}
