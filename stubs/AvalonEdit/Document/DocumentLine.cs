// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Document.DocumentLine, not the real library.
// Written from how Contours calls it: a line's offset, length (without its line break), end and number.
// It is a snapshot of the line when it was asked for.

namespace ICSharpCode.AvalonEdit.Document
{
    public sealed class DocumentLine : ISegment
    {
        internal DocumentLine(int lineNumber, int offset, int length)
        {
            LineNumber = lineNumber;
            Offset = offset;
            Length = length;
        }

        // One-based.
        public int LineNumber { get; }

        public int Offset { get; }

        // The length without the line break.
        public int Length { get; }

        public int EndOffset
        {
            get
            {
                return Offset + Length;
            }
        }
    }
}
