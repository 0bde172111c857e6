// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Rendering.DocumentColorizingTransformer, not the real
// library. Written from how Contours derives from it (AxisMotorView's ProgramHeader): ColorizeLine to
// override and ChangeLinePart to call. This stand-in builds no visual lines, so ColorizeLine is not called
// and ChangeLinePart has no line part to change.
using System;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering
{
    public abstract class DocumentColorizingTransformer : IVisualLineTransformer
    {
        protected abstract void ColorizeLine(DocumentLine line);

        /// <summary>
        /// Only checks arguments; AvalonEdit also recolours the elements in range and throws for
        /// offsets outside the line.
        /// </summary>
        protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            if (endOffset < startOffset)
            {
                throw new ArgumentOutOfRangeException(nameof(endOffset), endOffset, "The end lies before the start.");
            }
        }
    }
}
