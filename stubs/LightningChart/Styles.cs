// Stand-in for LightningChart (LightningChartLib.WPF.Charting, Arction's chart renderer); not the real library.
// Written from how Contours calls it: the style objects the chart's parts carry (line, point, fill, material,
// font, title), the value-range palette, and the small records of the chart's root namespace. They keep what is
// set; nothing is drawn from them.
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace LightningChartLib.WPF.Charting
{
    /// <summary>A part of a chart that other chart objects can belong to (a series, for a palette).</summary>
    public interface IChartNode
    {
    }

    public class LineStyle
    {
        internal LineStyle(Color color, double width)
        {
            Color = color;
            Width = width;
        }

        public Color Color { get; set; } = Colors.White;

        public double Width { get; set; } = 1;

        public LineAntialias AntiAliasing { get; set; } = LineAntialias.Normal;

        public LineOptimization LineOptimization { get; set; } = LineOptimization.Normal;
    }

    public class PointShapeStyle
    {
        public Shape Shape { get; set; } = Shape.Circle;

        public double Width { get; set; } = 5;

        public double Height { get; set; } = 5;

        public Color Color1 { get; set; } = Colors.White;

        public Color Color2 { get; set; } = Colors.White;

        public Color Color3 { get; set; } = Colors.White;

        public Color BorderColor { get; set; } = Colors.Black;

        public float BorderWidth { get; set; } = 1f;

        public GradientFillPoint GradientFill { get; set; } = GradientFillPoint.Linear;
    }

    public class Fill
    {
        internal Fill(Color color, Color gradientColor, GradientFill gradient)
        {
            Color = color;
            GradientColor = gradientColor;
            GradientFill = gradient;
        }

        public Color Color { get; set; } = Colors.Black;

        public Color GradientColor { get; set; } = Colors.Black;

        public GradientFill GradientFill { get; set; } = GradientFill.Linear;

        public RectFillStyle Style { get; set; } = RectFillStyle.ColorOnly;
    }

    /// <summary>The surface colours of a 3D object.</summary>
    public class Material3D
    {
        public Color DiffuseColor { get; set; } = Colors.Gray;

        public Color AmbientColor { get; set; } = Colors.Gray;

        public Color SpecularColor { get; set; } = Colors.White;

        public Color EmissiveColor { get; set; } = Colors.Black;
    }

    /// <summary>A font the chart measures text with.</summary>
    public class WpfFont
    {
        public WpfFont(string family, double size, string sizeText, bool bold)
        {
            Family = family;
            Size = size;
            Bold = bold;
        }

        internal string Family { get; private set; }

        internal double Size { get; private set; }

        internal bool Bold { get; private set; }
    }

    /// <summary>The title over the whole chart.</summary>
    public class ChartTitle
    {
        public string Text { get; set; } = string.Empty;

        public bool Visible { get; set; } = true;

        public Color Color { get; set; } = Color.FromRgb(0xFF, 0xA5, 0x00);

        public bool AllowUserInteraction { get; set; } = true;
    }

    public class ChartRenderOptions
    {
        public int AntiAliasLevel { get; set; }
    }

    /// <summary>How a chart is to render; the stand-in keeps nothing of it.</summary>
    public class RenderingSettings
    {
    }

    public class AfterRenderingEventArgs : EventArgs
    {
    }

    public delegate void AfterRenderingHandler(object sender, AfterRenderingEventArgs e);

    public enum ChartMessageType
    {
        Information,
        Warning,
        Error
    }

    /// <summary>A message the chart reports about itself.</summary>
    public class ChartMessageInfo
    {
        public ChartMessageType MessageType { get; internal set; }

        public object Source { get; internal set; }

        public string Description { get; internal set; } = string.Empty;

        public string Details { get; internal set; } = string.Empty;
    }

    /// <summary>Colours a series by value: each step's colour holds up to its MaxValue.</summary>
    public class ValueRangePalette : IDisposable
    {
        public ValueRangePalette(IChartNode owner)
        {
            Owner = owner;
        }

        internal IChartNode Owner { get; private set; }

        public double MinValue { get; set; }

        public PaletteType Type { get; set; } = PaletteType.Uniform;

        public List<PaletteStep> Steps { get; } = new List<PaletteStep>();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class PaletteStep : IDisposable
    {
        public PaletteStep(ValueRangePalette owner, Color color, double maxValue)
        {
            Owner = owner;
            Color = color;
            MaxValue = maxValue;
        }

        internal ValueRangePalette Owner { get; private set; }

        internal Color Color { get; private set; }

        public double MaxValue { get; set; }

        public void Dispose()
        {
        }
    }
}
