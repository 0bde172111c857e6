// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Rendering.KnownLayer, not the real library.
// Written from how Contours calls it: the layer a background renderer draws in.

namespace ICSharpCode.AvalonEdit.Rendering
{
    public enum KnownLayer
    {
        Background,
    }
}
