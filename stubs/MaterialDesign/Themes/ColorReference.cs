// Stand-in for MaterialDesignThemes.Wpf.ColorReference and ColorPair (MaterialDesignInXaml toolkit), not the real
// library: written from how Contours reads a Theme. A ColorReference may hold no colour (callers fall back with
// ?? or GetValueOrDefault); a ColorPair always holds one.
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public struct ColorReference
    {
        public ColorReference(Color? color)
        {
            Color = color;
        }

        public Color? Color { get; }

        public static implicit operator ColorReference(Color color)
        {
            return new ColorReference(color);
        }
    }

    public struct ColorPair
    {
        public ColorPair(Color color, Color foregroundColor)
        {
            Color = color;
            ForegroundColor = foregroundColor;
        }

        /// <summary>The shade itself.</summary>
        public Color Color { get; }

        /// <summary>Black or white, whichever reads better on <see cref="Color"/>.</summary>
        public Color ForegroundColor { get; }
    }
}
