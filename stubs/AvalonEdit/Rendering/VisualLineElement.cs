// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Rendering.VisualLineElement, not the real library.
// Written from how Contours calls it: a piece of a shown line whose TextRunProperties a colorizer changes.

namespace ICSharpCode.AvalonEdit.Rendering
{
    public class VisualLineElement
    {
        internal VisualLineElement()
        {
            TextRunProperties = new VisualLineElementTextRunProperties();
        }

        public VisualLineElementTextRunProperties TextRunProperties { get; }
    }
}
