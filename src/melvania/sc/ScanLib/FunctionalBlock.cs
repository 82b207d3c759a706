/*
 * Base class of the hardware blocks: each binds to the manager current when it is built, carries
 * the flags that ModuleManager.InitializeHardware consults, and offers virtual presence,
 * initialisation and naming hooks for subclasses to override. RoleFromString turns role names from
 * the calibration file into FBRole keys.
 */
using System;
using melvania.lib.HWEnv;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// A functional block of the scanner hardware, registered in the manager's Fblocks.
    /// </summary>
    public class FunctionalBlock
    {
        public ModuleManager manager;
        public bool FBHardwarePresent;
        public bool FBlockSInitialized;
        public bool InitInEmulationMode;
        /// <summary>
        /// Blocks are initialised in ascending InitOrder, so a smaller value runs earlier; equal
        /// values keep the order AllBlocks yields.
        /// </summary>
        public int InitOrder = 100;
        protected bool m_FBlockEnabled;

        public FunctionalBlock()
        {
            // Taken once here, so a block created before ModuleManager.Instance is set, or after
            // it changes, holds another manager.
            manager = ModuleManager.Instance;
        }

        public virtual string Id
        {
            get { return GetType().Name; }
        }

        public virtual string name()
        {
            return Id;
        }

        public bool FBlockEnabled
        {
            get { return m_FBlockEnabled; }
            set { m_FBlockEnabled = value; }
        }

        public bool EmulationMode
        {
            get { return HWDebugging.EmulationMode; }
        }

        public virtual bool CheckHardwarePresence()
        {
            FBHardwarePresent = true;
            return FBHardwarePresent;
        }

        public virtual void InitializeHardware()
        {
        }

        public virtual void Init()
        {
        }

        /// <summary>
        /// Maps a role string of the calibration file; "MirrorAxis" and "PanAxis" name the axes.
        /// </summary>
        public static FBRole RoleFromString(string role)
        {
            switch (role)
            {
                case "MirrorAxis": return FBRole.Mirror;
                case "PanAxis": return FBRole.Pan;
                // Case-insensitive; FBPower and FB_POWER parse to the same value as Power, and an
                // unknown name throws.
                default: return (FBRole)Enum.Parse(typeof(FBRole), role, true);
            }
        }
    }
}
