// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Highlighting.Xshd.HighlightingLoader, not the real
// library. Written from how Contours calls it (CmpHighlighting): Load(XmlReader, resolver) on an .xshd
// text. It reads the XML and keeps the definition's name and the names of its rule sets and colours.
// Elements are matched by local name, so any xshd namespace is read alike.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver resolver)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            string name = null;
            bool sawRoot = false;
            var ruleSets = new List<string>();
            var colors = new List<string>();
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                if (!sawRoot)
                {
                    sawRoot = true;
                    if (reader.LocalName != "SyntaxDefinition")
                    {
                        throw new InvalidDataException("An .xshd file starts with SyntaxDefinition, not " + reader.LocalName + ".");
                    }
                    name = reader.GetAttribute("name");
                    continue;
                }
                string named = reader.GetAttribute("name");
                if (string.IsNullOrEmpty(named))
                {
                    continue;
                }
                if (reader.LocalName == "RuleSet" && !ruleSets.Contains(named))
                {
                    ruleSets.Add(named);
                }
                else if (reader.LocalName == "Color" && !colors.Contains(named))
                {
                    colors.Add(named);
                }
            }
            if (!sawRoot)
            {
                throw new InvalidDataException("The .xshd text holds no SyntaxDefinition.");
            }
            return new XshdHighlightingDefinition(name, ruleSets, colors);
        }
    }
}
