// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Rendering.IVisualLineTransformer, not the real library.
// Written from how Contours calls it: what TextView.LineTransformers holds. This stand-in builds no
// visual lines, so a transformer is kept and never run.

namespace ICSharpCode.AvalonEdit.Rendering
{
    public interface IVisualLineTransformer
    {
    }
}
