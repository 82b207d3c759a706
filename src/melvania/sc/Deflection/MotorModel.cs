/*
 * Simulates a motor with a trapezoidal profile, integrated in 1 ms steps. Run, Stop, MoveBy and
 * NoMovement each call Now() first, so a command starts from the state at the current time. Start
 * stores the movement kind, target velocity and acceleration magnitude. Advance ramps Vel toward
 * the target and, for Goto, brakes once the stopping distance reaches the remaining distance
 * m_Rest. Move counts each crossing of a 360-degree boundary as an index passage.
 */
using System;

namespace melvania.sc.Deflection
{
    /// <summary>
    /// Motor physics of one simulated axis: velocity in rps, position in degrees, advanced to
    /// wall-clock time by Now(). Index counts the index passages (one per turn and one per NoMovement).
    /// </summary>
    public class MotorModel
    {
        private const double Step = 0.001;

        private DateTime m_Time = DateTime.Now;
        private double m_Target;
        private double m_Acc;
        private double m_Rest;

        public ModelMovement Movement { get; private set; }
        public ModelState State { get; private set; }
        public double Vel { get; private set; }
        public double Pos { get; private set; }
        public int Index { get; private set; }
        public double IndexPos { get; private set; }

        public void Now()
        {
            DateTime t = DateTime.Now;
            double dt = (t - m_Time).TotalSeconds;
            m_Time = t;
            // Uses steps of Step seconds with a shorter last one. For example, 2.5 ms runs as 1, 1
            // and 0.5 ms.
            for (; dt > 0; dt -= Step)
                Advance(Math.Min(dt, Step));
        }

        public void Run(double velRps, double accRps2)
        {
            Now();
            Start(ModelMovement.Run, velRps, accRps2);
        }

        public void Stop(double decRps2)
        {
            Now();
            Start(ModelMovement.Stop, 0, decRps2);
        }

        public void MoveBy(double velRps, double accRps2, double distDeg)
        {
            Now();
            // A zero distance becomes a continuous run at velRps.
            if (distDeg == 0)
            {
                Start(ModelMovement.Run, velRps, accRps2);
                return;
            }
            m_Rest = distDeg;
            // The velocity sign follows the distance, whatever sign velRps has.
            Start(ModelMovement.Goto, Math.Sign(distDeg) * Math.Abs(velRps), accRps2);
        }

        public void NoMovement()
        {
            Now();
            Vel = 0;
            m_Target = 0;
            Movement = ModelMovement.None;
            State = ModelState.Stop;
            // Counts an index passage although Pos does not change.
            PassIndex();
        }

        private void Start(ModelMovement m, double target, double acc)
        {
            Movement = m;
            m_Target = target;
            m_Acc = Math.Abs(acc);
            SetState();
        }

        private void SetState()
        {
            // Acc only when speeding up in the same direction. Slowing down or any sign reversal
            // counts as Dec.
            if (Vel == m_Target)
                State = Vel == 0 ? ModelState.Stop : ModelState.Run;
            else
                State = Math.Abs(m_Target) > Math.Abs(Vel) && Math.Sign(m_Target) * Math.Sign(Vel) >= 0 ? ModelState.Acc : ModelState.Dec;
        }

        private void Advance(double dt)
        {
            // Stopped at zero speed: nothing to integrate.
            if (State == ModelState.Stop && Vel == 0)
                return;
            double target = m_Target;
            // Braking starts when the stopping distance v²/(2a) turns, times 360, reaches the
            // remaining degrees. For example, 1 rps at 2 rps² needs 90 degrees.
            if (Movement == ModelMovement.Goto && Vel * Vel / (2 * m_Acc) * 360 >= Math.Abs(m_Rest))
                target = 0;
            double dv = m_Acc * dt;
            // Velocity changes by at most m_Acc * dt and lands on the target when within that.
            double v = Math.Abs(target - Vel) <= dv ? target : Vel + Math.Sign(target - Vel) * dv;
            // Distance uses the mean of old and new velocity, converted to degrees.
            double dp = (Vel + v) / 2 * dt * 360;
            if (Movement == ModelMovement.Goto)
            {
                // The last step is clipped to the remaining distance and ends with zero speed and
                // a zero target.
                if (Math.Abs(dp) >= Math.Abs(m_Rest) || (v == 0 && target == 0))
                {
                    dp = m_Rest;
                    v = 0;
                    m_Target = 0;
                }
                m_Rest -= dp;
            }
            Move(dp);
            Vel = v;
            SetState();
        }

        private void Move(double dp)
        {
            // Counts boundary crossings by floor, so negative positions work too. For example, 350
            // + 20 gives 1 - 0 = 1 crossing.
            int turns = (int)Math.Floor((Pos + dp) / 360) - (int)Math.Floor(Pos / 360);
            Pos += dp;
            for (int i = Math.Abs(turns); i > 0; i--)
                PassIndex();
        }

        private void PassIndex()
        {
            Index++;
            // IndexPos keeps the unwrapped position of the latest passage.
            IndexPos = Pos;
        }
    }
}
