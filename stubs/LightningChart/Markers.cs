// Stand-in for LightningChart (LightningChartLib.WPF.Charting.Markers, Arction's chart renderer); not the real
// library. Written from how Contours calls it: the label and the symbol every event marker carries.
using System.Windows.Media;

namespace LightningChartLib.WPF.Charting.Markers
{
    public class MarkerLabel
    {
        public string Text { get; set; } = string.Empty;

        public bool Visible { get; set; } = true;

        public Color Color { get; set; } = Colors.White;

        public WpfFont Font { get; set; } = new WpfFont("Segoe UI", 10, "10", false);

        public AlignmentVertical VerticalAlign { get; set; } = AlignmentVertical.Top;

        /// <summary>The gap between the symbol and the label, in pixels.</summary>
        public int Distance { get; set; } = 5;
    }

    public class MarkerSymbol
    {
        public SeriesMarkerPointShape Shape { get; set; } = SeriesMarkerPointShape.Circle;

        public int Width { get; set; } = 10;

        public int Height { get; set; } = 10;

        public Color Color1 { get; set; } = Colors.Yellow;

        public GradientFillPoint GradientFill { get; set; } = GradientFillPoint.Linear;

        public bool Antialiasing { get; set; } = true;

        public Color BitmapImageTintColor { get; set; } = Colors.White;
    }
}
