/*
 * Creates the HVCorrectionPC functional block when its description is enabled. It copies the
 * temperature and high-voltage coefficients and the auto-mode flags from the description into the
 * block, then registers the block under the AxisXPositionControl role.
 */
using melvania.lib.RelPRV;
using melvania.sc.ScanLib;

namespace melvania.sc.InitModules
{
	public class HVCorrectionPC_Builder : FunctionalBlockBuilder
	{
		 private AggregateFunctionalBlock fb;

		public HVCorrectionPC_Builder(ModuleManager mm, IFBlock descr):base(mm, descr)
		{
		}

		public override void InstantiateFB()
		{
			if (!this.FBDescr.Enabled) return;

			fb = new HVCorrectionPC();
			fb.Init();

			// The description must implement IHVData; this cast sits outside the try below, so a
			// mismatch throws to the caller.
			this.InitializeHVData((IHVData)this.FBDescr);
			fb.FBlockEnabled = fb.FBlockSInitialized;
			this.manager.Fblocks.AddFunctionalBlock(FBRole.AxisXPositionControl, fb);
		}

		public void InitializeHVData(IHVData hvp)
		{
			// Reads fb, so this only works after InstantiateFB has created it.
			HVCorrectionPC hvFB = fb as HVCorrectionPC;
			try
			{
				hvFB.T0 = hvp.T0;
				hvFB.A = hvp.A;
				hvFB.B = hvp.B;
				hvFB.HV_V0 = hvp.HV_V0;
				hvFB.HasAutoMode = hvp.HasAutoMode;
				hvFB.Auto = hvp.Auto;
			}
			catch (System.Exception e)
			{
				// A read failure is reported rather than rethrown, so fields after the failing one
				// keep their defaults.
				ModuleManager.ErrHandler.NotifyError("Parameters access failure in HVCorrectionPC", e, ErrorLevel.Error, ErrorLocation.Hardware);
			}
		}
	}
}
