// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Document.ISegment, not the real library.
// Written from how Contours calls it: a stretch of text given by its offset, length and end.

namespace ICSharpCode.AvalonEdit.Document
{
    public interface ISegment
    {
        int Offset { get; }

        int Length { get; }

        int EndOffset { get; }
    }
}
