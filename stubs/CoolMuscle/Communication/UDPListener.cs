// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// CoolMuscle.Communication.UDPListener, which hears motors that answer over the network. Disconnect stops
// it: the stand-in motors on a network address (see MotorConnection) are disconnected.
namespace CoolMuscle.Communication
{
    public static class UDPListener
    {
        public static void Disconnect()
        {
            MotorConnection.DisconnectUdp();
        }
    }
}
