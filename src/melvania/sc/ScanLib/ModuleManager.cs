/*
 * Registry of a scanner's modules, its functional blocks keyed by FBRole, and its CBUS parameter
 * table. The typed getters look a role up in Fblocks and cast with as, so a missing or differently
 * typed block gives null. InitializeHardware walks the distinct blocks in InitOrder, checking
 * presence before initialising each and reporting failures through the shared ErrHandler. Destroy
 * empties every table, clears Cygnal and detaches the static Instance when it is this manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using melvania.lib.HWEnv;
using melvania.lib.Interfaces;
using melvania.sc.HWCore;
using melvania.lib.RelPRV;
using norlania.lib.math.scan;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// Holds the modules and functional blocks the builders create, and initialises the blocks.
    /// </summary>
    public class ModuleManager
    {
        /// <summary>
        /// Blocks read this when constructed, so it must point at the manager being filled before
        /// any block is created.
        /// </summary>
        public static ModuleManager Instance { get; set; }
        public static ErrorHandler ErrHandler = new ErrorHandler();

        public FBlockCollection Fblocks = new FBlockCollection();
        protected ArrayList m_Modules = new ArrayList();
        protected Hashtable m_CBUSParameters = new Hashtable();

        public bool InitializationFailed { get; set; }

        public void Add(ModuleBase module)
        {
            m_Modules.Add(module);
        }

        public void Add(string moduleName)
        {
            m_Modules.Add(moduleName);
        }

        public IMirrorAxis GetMirrorAxis()
        {
            return Fblocks[FBRole.Mirror] as IMirrorAxis;
        }

        public IAzimuthAxis GetPanAxis()
        {
            return Fblocks[FBRole.Pan] as IAzimuthAxis;
        }

        public IDeflectionScan DeflectionSystem()
        {
            return Fblocks[FBRole.Deflection] as IDeflectionScan;
        }

        public FunctionalBlock GetHiVoltage()
        {
            // HighVoltage16 wins when both roles are registered; the result is null when neither
            // is.
            return Fblocks[FBRole.HighVoltage16] ?? Fblocks[FBRole.HighVoltageRec];
        }

        /// <summary>
        /// CBUS parameters by their CBUSParams id; each parameter adds itself when registered.
        /// </summary>
        public Hashtable GetCBUSParameters()
        {
            return m_CBUSParameters;
        }

        /// <summary>
        /// Initialises the enabled blocks whose hardware is present, in InitOrder; in emulation only
        /// those marked InitInEmulationMode. A failing block is reported and the others still run.
        /// </summary>
        public virtual bool InitializeHardware()
        {
            bool ok = true;
            // AllBlocks yields each block once, so a block under several roles is initialised
            // once; ToList fixes the order before any block runs.
            var blocks = Fblocks.AllBlocks.Cast<FunctionalBlock>().OrderBy(fb => fb.InitOrder).ToList();
            foreach (FunctionalBlock fb in blocks)
            {
                // Disabled blocks are skipped; under emulation, so is any block not flagged
                // InitInEmulationMode.
                if (!fb.FBlockEnabled || (HWDebugging.EmulationMode && !fb.InitInEmulationMode))
                    continue;
                try
                {
                    if (fb.CheckHardwarePresence())
                        fb.InitializeHardware();
                    else
                        HWEnv.WriteLine("{0}: hardware not present", fb.name());
                }
                catch (Exception e)
                {
                    // The error is reported and the loop goes on, so one failing block leaves the
                    // rest initialised and makes the result false.
                    ErrHandler.NotifyError("InitializeHardware failed: " + fb.name(), e, ErrorLevel.Error, ErrorLocation.Hardware);
                    ok = false;
                }
            }
            return ok;
        }

        public virtual void Destroy()
        {
            Fblocks.Clear();
            m_Modules.Clear();
            m_CBUSParameters.Clear();
            Cygnal.Clear();
            // The static reference is cleared only when it still points here, leaving a newer
            // manager in place.
            if (Instance == this)
                Instance = null;
        }

        public TSManager m_TSManager = new TSManager();

        public FBCommunicationModule GetCommunicationModule()
        {
            return Fblocks[FBRole.CommunicationModule] as FBCommunicationModule;
        }

        public virtual ILaserAggregate GetlaserAggregate()
        {
            return Fblocks[FBRole.Laser] as ILaserAggregate;
        }

        public virtual FunctionalBlock CreateFBLaserSafety(CBUSStation qs)
        {
            // Overridable; the base returns a block whose GetSpeed is 0 and whose StopMotor does
            // nothing.
            return new FBLaserSafetyNoDeflection(qs);
        }

        public virtual GlobalScannerData SetScannerParams(RelPrvContent _prv)
        {
            var rv = new GlobalScannerData();
            // Only the scanner id is filled from the content; other fields keep their defaults.
            rv.ScannerId = _prv.ScannerID().ToString();
            return rv;
        }

        public IFan GetMotorFan()
        {
            return Fblocks[FBRole.MotorFan] as IFan;
        }

        public IFan GetOpticalFan()
        {
            return Fblocks[FBRole.OpticalFan] as IFan;
        }
    }
}
