// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// which way a line went. The motor link raises LineSent twice for every line written: once with Sent as the
// line leaves (MotorProgram counts these), and once with Received when the motor's echo of it comes back
// (the terminal matches these against what was typed). LineReceived carries the motor's replies as Received.
namespace CoolMuscle.Communication
{
    public enum MotorLineKind
    {
        Sent,
        Received
    }
}
