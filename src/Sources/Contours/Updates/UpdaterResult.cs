namespace CyreNia.Updates
{
    /// <summary>What the updater's last run did, as it left it in its result file.</summary>
    public sealed class UpdaterResult
    {
        public string Version { get; set; }

        /// <summary>The installer's exit code (0, 3010, 1602, 1618, ...) or the updater's own failure, -1 to -4.</summary>
        public int Code { get; set; }

        public string Note { get; set; }
        public bool Installed { get; set; }
        public string InstallerLog { get; set; }
    }
}
