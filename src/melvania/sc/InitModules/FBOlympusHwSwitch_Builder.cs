/*
 * Builds the wide-angle camera block for a single camera. An FBOlympusCamera named after the
 * description receives the description's HAngle, is wrapped in an FBCameraHelper with the
 * manager's pan axis, and is registered under FBRole.FBWideAngleCamera.
 */
using melvania.lib.Interfaces;
using melvania.lib.RelPRV;
using melvania.sc.ScanLib;
using melvania.sc.HWCameras;

namespace melvania.sc.InitModules {
	/// <summary>
	///  конвертор IFBDescription -> FBFunctionalBlock
	/// для объектов типа FBOlympusCamera 
	/// </summary>
	public class FbOlympusHwSwitch_Builder : FunctionalBlockBuilder
	{
		public FbOlympusHwSwitch_Builder(ModuleManager mm, IFBlock descr):base (mm, descr) { }

		public override void InstantiateFB()
		{
            FBOlympusCamera oc = new FBOlympusCamera(FBDescr.Name);
            // The description must implement IFBCameraData, or this cast throws
            // InvalidCastException.
            IFBCameraData d = (IFBCameraData)FBDescr;
            oc.HAngle = d.HAngle;
			FBCameraHelper ch = new FBCameraHelper(oc, manager.GetPanAxis());
			manager.Fblocks.AddFunctionalBlock(FBRole.FBWideAngleCamera, ch);
		}
	}
}
