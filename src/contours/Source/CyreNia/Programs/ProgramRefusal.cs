namespace CyreNia.Programming
{
    // A statement that must not be sent to the motor, and why.  The reason is written for the person
    // using the program, not for an engineer.
    public sealed class ProgramRefusal
    {
        /// <summary>
        /// Check passes the statement as split from the compiled lines, with a message already
        /// formatted for the current culture.
        /// </summary>
        public ProgramRefusal(string statement, string message) { Statement = statement; Message = message; }

        public string Statement { get; }

        public string Message { get; }

        // The line in the unsaved program, top line being 1, for highlighting it in the box.  Zero if the
        // offence cannot be placed on a line.
        public int CodeLine { get; internal set; }
    }
}
