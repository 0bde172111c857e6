using System.Collections.Generic;

namespace CyreNia.Generate
{
    /// What flattening a drawing gave: its strokes in drawing order, and how many elements of each
    /// kind that cannot be drawn as lines (text, images, ...) were left out.
    public sealed class SvgFlattening
    {
        public SvgFlattening(List<SvgStroke> strokes, SortedDictionary<string, int> leftOut)
        {
            Strokes = strokes;
            LeftOut = leftOut;
        }

        public IList<SvgStroke> Strokes { get; private set; }

        /// By element name, in name order.
        public IDictionary<string, int> LeftOut { get; private set; }
    }
}
