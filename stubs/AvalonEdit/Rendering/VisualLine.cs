// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Rendering.VisualLine, not the real library.
// Written from how Contours calls it: the first document line, the top and the height of a shown line.
// This stand-in builds no visual lines, so TextView.VisualLines is always empty.
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering
{
    public sealed class VisualLine
    {
        internal VisualLine(DocumentLine firstDocumentLine, double visualTop, double height)
        {
            FirstDocumentLine = firstDocumentLine;
            VisualTop = visualTop;
            Height = height;
        }

        public DocumentLine FirstDocumentLine { get; }

        public double VisualTop { get; }

        public double Height { get; }
    }
}
