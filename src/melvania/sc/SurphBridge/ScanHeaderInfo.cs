using norlania.lib.math;
using melvania.lib.Gen;

namespace melvania.sc.SurphBridge
{
  /// <summary>
  /// Header values are stored as invariant-culture strings: densities with 2 decimals, angles with
  /// 3.
  /// </summary>
  public class ScanHeaderInfo
  {
    private System.Collections.Hashtable m_ht=new System.Collections.Hashtable();

    public ScanHeaderInfo(string AppVersion, double HDens, double VDens, double LeftAngle, double RightAngle)
    {
      // add stuff wants to go in header
      m_ht.Add("AppVersion", AppVersion);
      m_ht.Add("HDens", InvDouble.toString(HDens, "F2")); 
      m_ht.Add("VDens", InvDouble.toString(VDens, "F2")); 
      m_ht.Add("LeftAngle", InvDouble.toString(LeftAngle, "F3"));
      m_ht.Add("RightAngle", InvDouble.toString(RightAngle, "F3"));
    }

    // initialize as virtual ScanHeaderInfo
    public ScanHeaderInfo(string AppVersion, double HDens, double VDens, double LeftAngle, double RightAngle, double[][] Areas) : this (AppVersion, HDens, VDens, LeftAngle, RightAngle)
    {
      // stuff wants to go in header
      if (Areas!=null) m_ht.Add("ScanAreas",GetAreasString(Areas));
    }


    public virtual System.Collections.Hashtable Info
    {
      get{return m_ht;}
    }

    private string GetAreasString(double[][] ar)
    {
      string s= norlania.lib.math.SphericalAreas.ToString(ar, "F3");
      Env.WriteLine(string.Format("SaveAreas {0}", s));
      return s;
    }
  }

  /// <summary>
  /// This class fills its own table, which hides the base table; Info returns this table, with
  /// ScanAreas.
  /// </summary>
  public class SLAMScanHeaderInfo : ScanHeaderInfo
  {
    System.Collections.Hashtable m_ht=new System.Collections.Hashtable();


    public SLAMScanHeaderInfo(string AppVersion, double HDens, double VDens, double LeftAngle, double RightAngle) : base(AppVersion, HDens, VDens, LeftAngle, RightAngle)
    {
      // add stuff wants to go in header
      m_ht.Add("AppVersion", AppVersion);
      m_ht.Add("HDens", InvDouble.toString(HDens, "F2")); 
      m_ht.Add("VDens", InvDouble.toString(VDens, "F2")); 
      m_ht.Add("LeftAngle", InvDouble.toString(LeftAngle, "F3"));
      m_ht.Add("RightAngle", InvDouble.toString(RightAngle, "F3"));
      m_ht.Add("ScanAreas", GetAreasString());
    }

    public override System.Collections.Hashtable Info
    {
      get{return m_ht;}
    }

    private string GetAreasString()
    {
      return "-2520,2520,45,315";
    }
  }
}
