namespace CyreNia.ViewModel {
    /// <summary>What a line of the terminal log is, which sets its colour.</summary>
    public enum TerminalLineKind {
        /// <summary>
        /// Five kinds, each with its own colour; a sixth needs one too.
        /// </summary>
        Typed,
        Program,
        Received,
        Status,
        Error
    }
}
