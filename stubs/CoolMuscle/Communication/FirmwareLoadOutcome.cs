// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// how a firmware update ended.
namespace CoolMuscle.Communication
{
    public enum FirmwareLoadOutcome
    {
        Updated,
        NoAnswer,
        Cancelled,
        FailedBeforeWriting,
        FailedAfterWriting,
        Lost,
        NotConnected
    }
}
