/*
 * Builds the wide-angle camera block from a camera-set description. The description's USB camera
 * list goes into an FBDMMCameraSet, which is wrapped in an FBCameraHelper bound to the manager's
 * pan axis and registered under FBRole.FBWideAngleCamera.
 */
using melvania.lib.Interfaces;
using melvania.lib.RelPRV;
using melvania.sc.ScanLib;
using melvania.sc.HWCameras;

namespace melvania.sc.InitModules
{
	/// <summary>
	///  конвертор IFBDescription -> FBFunctionalBlock
	/// для объектов типа FBDMMCameraSet 
	/// </summary>
	public class FBDMMCameraSet_Builder : FunctionalBlockBuilder
	{
		public FBDMMCameraSet_Builder(ModuleManager mm, IFBlock descr):base (mm, descr) { }

		public override void InstantiateFB()
		{
			// The cast requires the description given to the constructor to implement
			// IFBCameraSetData; any other type throws InvalidCastException here.
			USBCameraData[] cams = ((IFBCameraSetData)FBDescr).Cameras;
			FBCameraBase cb = new FBDMMCameraSet(cams);
			FBCameraHelper ch = new FBCameraHelper(cb, manager.GetPanAxis());
			manager.Fblocks.AddFunctionalBlock(FBRole.FBWideAngleCamera, ch);
		}
	}
}
