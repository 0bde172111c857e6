// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// one progress report of a firmware update.
namespace CoolMuscle.Communication
{
    public class FirmwareLoadProgress
    {
        public FirmwareLoadProgress(FirmwareLoadStage stage, int percent, bool canCancel)
        {
            Stage = stage;
            Percent = percent;
            CanCancel = canCancel;
        }

        public FirmwareLoadStage Stage { get; private set; }

        public int Percent { get; private set; }

        /// <summary>False once the flash is being written: from then on the update has to finish.</summary>
        public bool CanCancel { get; private set; }
    }
}
