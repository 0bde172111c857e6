// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Highlighting.IHighlightingDefinition, not the real
// library. Written from how Contours calls it: what HighlightingLoader.Load returns and
// TextEditor.SyntaxHighlighting takes. It carries the definition's name; this stand-in colours nothing.

namespace ICSharpCode.AvalonEdit.Highlighting
{
    /// <summary>
    /// AvalonEdit's interface also has MainRuleSet and named colours and rule sets.
    /// </summary>
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }
}
