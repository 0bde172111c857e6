namespace CyreNia.ViewModel {
    /// <summary>
    /// One line of the terminal log, already coloured before it reaches the display (Part 2 §2.4):
    /// a colour tied to content cannot be set in XAML.
    /// </summary>
    public sealed class TerminalLine {

        public TerminalLine(string text, TerminalLineKind kind) {
            Text = text;
            Kind = kind;
        }

        public string Text { get; private set; }

        public TerminalLineKind Kind { get; private set; }

        /// <summary>
        /// ToString returns the text, so a display that ignores Kind still shows the line
        /// uncoloured.
        /// </summary>
        public override string ToString() { return Text; }
    }
}
