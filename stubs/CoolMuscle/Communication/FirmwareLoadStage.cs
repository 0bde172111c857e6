// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// the stages of a firmware update, as the progress reports them.
namespace CoolMuscle.Communication
{
    public enum FirmwareLoadStage
    {
        Asking,
        Flasher,
        Flashing,
        Restarting
    }
}
