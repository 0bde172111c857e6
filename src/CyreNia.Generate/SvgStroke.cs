using System.Collections.Generic;

namespace CyreNia.Generate
{
    /// One polyline of a flattened drawing: its points as x, y pairs in the SVG's units (y down),
    /// and whether it closes on its start.
    public sealed class SvgStroke
    {
        public SvgStroke(List<double[]> points, bool closed)
        {
            Points = points;
            Closed = closed;
        }

        public IList<double[]> Points { get; private set; }

        public bool Closed { get; private set; }
    }
}
