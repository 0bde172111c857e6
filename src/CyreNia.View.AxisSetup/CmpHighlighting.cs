/*
 * Builds an AvalonEdit highlighting definition from an xshd file embedded in the assembly, in
 * either a light or dark colour scheme. The colour placeholders in the xshd text are replaced
 * before it is parsed, and the result is cached per scheme.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

namespace CyreNia.View.AxisSetup
{
    internal static class CmpHighlighting
    {
        internal const string ResourceName = "CyreNia.Programming.Cmp.xshd";

        /// <summary>
        /// Keyed by the light flag, so at most two definitions are ever built.
        /// </summary>
        private static readonly Dictionary<bool, IHighlightingDefinition> Loaded = new Dictionary<bool, IHighlightingDefinition>();

        // Token colour pairs keyed by the literal token in the xshd.
        private static readonly Dictionary<string, string> Dark = new Dictionary<string, string>
        {
            { "$Comment$", "#6A9955" }, { "$Keyword$", "#569CD6" }, { "$Bank$", "#C586C0" }, { "$Number$", "#B5CEA8" }, { "$String$", "#CE9178" },
        };

        private static readonly Dictionary<string, string> Light = new Dictionary<string, string>
        {
            { "$Comment$", "#008000" }, { "$Keyword$", "#0000FF" }, { "$Bank$", "#AF00DB" }, { "$Number$", "#098658" }, { "$String$", "#A31515" },
        };

        public static IHighlightingDefinition Load(bool light)
        {
            if (Loaded.TryGetValue(light, out var cached)) return cached;

            string xshd;
            using (var stream = typeof(CmpHighlighting).Assembly.GetManifestResourceStream(ResourceName))
            {
                // Fails loudly when the embedded resource name does not match, instead of passing
                // a null stream on.
                if (stream == null) throw new System.InvalidOperationException($"{ResourceName} isn't in the assembly");
                using (var reader = new StreamReader(stream))
                {
                    xshd = reader.ReadToEnd();
                }
            }

            // Swaps each placeholder for its hex colour, e.g. "$Keyword$" becomes "#0000FF" in
            // light mode, so the parser sees literal colours.
            foreach (var pair in light ? Light : Dark) xshd = xshd.Replace(pair.Key, pair.Value);

            IHighlightingDefinition definition;
            using (var xr = XmlReader.Create(new StringReader(xshd)))
            {
                definition = ICSharpCode.AvalonEdit.Highlighting.Xshd.HighlightingLoader.Load(xr, HighlightingManager.Instance);
            }
            // Later calls with the same flag return this instance.
            Loaded[light] = definition;
            return definition;
        }
    }
}
