// Stand-in for AvalonEdit (not the real library): the definition that this stand-in's
// HighlightingLoader reads from an .xshd file. It keeps the definition's name and the names of its
// rule sets and colours; it colours nothing.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    internal sealed class XshdHighlightingDefinition : IHighlightingDefinition
    {
        internal XshdHighlightingDefinition(string name, IList<string> ruleSetNames, IList<string> colorNames)
        {
            Name = name;
            RuleSetNames = new ReadOnlyCollection<string>(ruleSetNames);
            ColorNames = new ReadOnlyCollection<string>(colorNames);
        }

        public string Name { get; }

        // The named rule sets; the main rule set has no name and is not listed.
        internal ReadOnlyCollection<string> RuleSetNames { get; }

        internal ReadOnlyCollection<string> ColorNames { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
