// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// what a firmware update came to.
using System;

namespace CoolMuscle.Communication
{
    public class FirmwareLoadResult
    {
        public FirmwareLoadOutcome Outcome { get; set; }

        public TimeSpan Took { get; set; }

        public int LinesSent { get; set; }

        public int LinesTotal { get; set; }

        /// <summary>Why it failed, or null.</summary>
        public string Reason { get; set; }

        /// <summary>The checksum of what was written, or null when nothing was.</summary>
        public string Checksum { get; set; }

        /// <summary>True when the update took up a motor waiting in its flash module.</summary>
        public bool Resumed { get; set; }

        /// <summary>True once writing the flash had begun.</summary>
        public bool FlashTouched { get; set; }
    }
}
