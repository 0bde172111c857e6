// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// the delegate of MotorConnection.receivedStream, one report of the motor while it streams: the time in ms
// since the run or capture began, the position in pulses, the speed in pulses per second, the torque, and the
// number of the spline point being run (0 when no spline runs).
namespace CoolMuscle.Communication
{
    public delegate void ReceivedStreamHandler(int time, int position, int speed, int torque, int id);
}
