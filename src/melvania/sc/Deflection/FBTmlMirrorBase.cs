/*
 * Mirror axis on a TML drive: names the drive role "Mirror" and adds a parking move that
 * bMirrorDown can switch off.
 */
using System;
using melvania.lib.Interfaces;
using melvania.sc.HWCore;

namespace melvania.sc.Deflection
{
    public abstract class FBTmlMirrorBase : FBTmlMotor, IMirrorAxis
    {
        public bool bMirrorDown = true;
        public double MirrorDownTolerance = 10.0;

        protected FBTmlMirrorBase(ModuleBase m, IEncoder enc) : base(m, enc)
        {
            Tml.RoleName = "Mirror";
        }

        public override string Id => "FBTmlMirror";
        public bool MirrorDownEnabled => bMirrorDown;

        /// <summary>
        /// Stops the mirror and turns it the short way to its parking position.
        /// </summary>
        public bool MirrorDown()
        {
            LogAPI("MirrorDown()");
            if (!bMirrorDown) return false;
            StopWait();
            // ShortAnglePath gives the signed turn in [-180, 180). For example, parking 10 with
            // position 350 gives Norm360(-160) - 180 = 20, so the mirror turns forward 20 degrees,
            // not back 340.
            double d = MotorCalc.ShortAnglePath(ParkingPosition, GetPos());
            if (Math.Abs(d) > MirrorDownTolerance)
                MoveBy(d, TargetingSpeed * MaxSpeed, AccelerationRps);
            // The position is read again after the move, so the result depends on where the mirror
            // ended, not on whether MoveBy finished.
            return Math.Abs(MotorCalc.ShortAnglePath(ParkingPosition, GetPos())) <= MirrorDownTolerance;
        }
    }
}
