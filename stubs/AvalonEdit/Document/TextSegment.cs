// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Document.TextSegment, not the real library.
// Written from how Contours calls it: built with { StartOffset = ..., EndOffset = ... }.

namespace ICSharpCode.AvalonEdit.Document
{
    public class TextSegment : ISegment
    {
        private int startOffset;
        private int length;

        public int StartOffset
        {
            get
            {
                return startOffset;
            }
            set
            {
                startOffset = value;
            }
        }

        // Setting the end keeps the start and changes the length.
        public int EndOffset
        {
            get
            {
                return startOffset + length;
            }
            set
            {
                length = value - startOffset;
            }
        }

        public int Length
        {
            get
            {
                return length;
            }
        }

        int ISegment.Offset
        {
            get
            {
                return startOffset;
            }
        }
    }
}
