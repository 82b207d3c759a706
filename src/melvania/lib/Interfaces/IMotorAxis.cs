/*
 * Defines the states a motor axis can report and the contract for driving one axis: relative
 * moves, speed-up, stops, power, cancellation and index search, plus queries for speed, position,
 * state and encoder.
 */
using System.Text;

namespace melvania.lib.Interfaces
{   
    /// <summary>
    /// Unknown is the first member, value 0, so an unset MotorState reads as Unknown; Run and
    /// Running, Acc and Accelerating, Dec and Decelerating are distinct values, so a check for one
    /// does not match the other.
    /// </summary>
    public enum MotorState
    {
      Unknown,
      Blocked,
      Off,
      On,
      Run,
      Acc,
      Dec,
      Error,
      Running,
      Accelerating,
      Decelerating,
      Failed,
      NotInitialized,
      DoneIdle
    }

    public interface IMotorAxis
    {
        double GetMinimumSpeed();
        double GetMaximumSpeed();
        double GetActualSpeedRps();
        double GetPosition();
        MotorState GetState();
        void MoveRelative(double rpos, double rps, double _acc);
        bool MovementInProgress();
        void PowerDown();
        void PowerUp();
        void ResetCancel();
        void Stop();
        void StopWait();
        void EmergencyStop();
        double GetReturnSpeed();
        double GetTargetingSpeed();
        bool FindAxisIndex(bool force);
        bool IsRotating();

        string Name { get; }
        bool DetailedLog { get; set; }
        void Reset();
        IEncoder Encoder { get; }
        int EncCircle { get; }
        double AccelerationRps { get; }
        double Acceleration { get; }
        void Cancel();
        bool FindIndexOnInit { get; set; }

        void MotorCancel();
        void MotorResetCancel();
        double stopSpeedLimit { get; }
        bool SpeedUp(double rps, double acc);

    }
}
