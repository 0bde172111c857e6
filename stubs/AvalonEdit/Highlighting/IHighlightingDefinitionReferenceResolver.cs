// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Highlighting.IHighlightingDefinitionReferenceResolver,
// not the real library. Written from how Contours calls it: HighlightingLoader.Load takes one
// (HighlightingManager.Instance) to find definitions that another one refers to by name.

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinitionReferenceResolver
    {
        IHighlightingDefinition GetDefinition(string name);
    }
}
