namespace CyreNia.Updates
{
    /// <summary>What ContoursUpdater.exe is asked to do: wait for this Contours to close,
    /// install the checked installer into its folder, write the result, start Contours again.</summary>
    public sealed class UpdaterRequest
    {
        /// <summary>The Contours process to wait for.</summary>
        public int ProcessId { get; set; }

        /// <summary>Its start time in UTC ticks, so a reused process id isn't waited for.</summary>
        public long ProcessStarted { get; set; }

        public string Installer { get; set; }
        public string Sha256 { get; set; }
        public string Version { get; set; }
        public string TargetFolder { get; set; }
        public string ContoursExe { get; set; }

        /// <summary>The project to open again afterwards; empty for none.</summary>
        public string Project { get; set; }

        public string InstallerLog { get; set; }
        public string ResultFile { get; set; }
    }
}
