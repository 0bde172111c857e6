// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Highlighting.HighlightingManager, not the real library.
// Written from how Contours calls it: HighlightingManager.Instance, passed to HighlightingLoader.Load as
// the resolver. This stand-in holds no built-in definitions, so it resolves no name (null).

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public class HighlightingManager : IHighlightingDefinitionReferenceResolver
    {
        private static readonly HighlightingManager instance = new HighlightingManager();

        private HighlightingManager()
        {
        }

        public static HighlightingManager Instance
        {
            get
            {
                return instance;
            }
        }

        public IHighlightingDefinition GetDefinition(string name)
        {
            return null;
        }
    }
}
