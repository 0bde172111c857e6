namespace CyreNia.ViewModel
{
    /// <summary>
    /// How the Test page runs the show on the motors (TestProfileViewModel.Start).
    /// </summary>
    public enum TestRunSettings
    {
        /// <summary>Each motor runs the show held in its memory, started by the show's number.</summary>
        Stream,
        /// <summary>
        /// Each motor runs the show held in its memory, standing at its start first; a looped run
        /// sends the motors back to their start and waits for them.
        /// </summary>
        Motor,
        /// <summary>Each take is streamed to its motor from the take loaded here.</summary>
        Loaded
    }
}
