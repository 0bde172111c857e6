// Stand-in for MaterialDesignThemes.Wpf.Theme (MaterialDesignInXaml toolkit), not the real library: written from
// how Contours calls it (AppPalette, SplashLook, ChartPalette in Updates.cs). Theme.Create builds the colours of a
// light or dark base around a primary and a secondary colour: the surfaces come from the base (a page colour and
// an ink drawn over it at set opacities), the primary shades from the primary colour.
using System.Windows.Media;
using MaterialDesignColors.ColorManipulation;

namespace MaterialDesignThemes.Wpf
{
    public class Theme
    {
        // How far the light and dark primary shades sit from the primary colour, in HSL lightness.
        private const double ShadeStep = 0.12;

        private Theme()
        {
            Cards = new CardColors();
            ToolBars = new ToolBarColors();
            DataGrids = new DataGridColors();
            TextBoxes = new TextBoxColors();
            Separators = new SeparatorColors();
            StatusBars = new StatusBarColors();
        }

        public ColorReference Background { get; private set; }

        public ColorReference Foreground { get; private set; }

        public CardColors Cards { get; private set; }

        public ToolBarColors ToolBars { get; private set; }

        public DataGridColors DataGrids { get; private set; }

        public TextBoxColors TextBoxes { get; private set; }

        public SeparatorColors Separators { get; private set; }

        public StatusBarColors StatusBars { get; private set; }

        public ColorPair PrimaryLight { get; private set; }

        public ColorPair PrimaryMid { get; private set; }

        public ColorPair PrimaryDark { get; private set; }

        public ColorPair SecondaryMid { get; private set; }

        public static Theme Create(BaseTheme baseTheme, Color primary, Color secondary)
        {
            bool light = baseTheme == BaseTheme.Light;
            Color page = light ? Color.FromRgb(0xFA, 0xFA, 0xFA) : Color.FromRgb(0x30, 0x30, 0x30);
            Color ink = light ? Colors.Black : Colors.White;

            var theme = new Theme();
            theme.Background = page;
            theme.Foreground = ColorMath.WithOpacity(ink, light ? 0.87 : 1.0);
            theme.Cards.Background = light ? Colors.White : ColorMath.Lighten(page, 0.06);
            theme.ToolBars.Separator = ColorMath.WithOpacity(ink, 0.12);
            theme.DataGrids.RowHoverBackground = ColorMath.WithOpacity(ink, light ? 0.05 : 0.08);
            theme.TextBoxes.HoverBackground = ColorMath.WithOpacity(ink, light ? 0.08 : 0.10);
            theme.Separators.Background = ColorMath.WithOpacity(ink, 0.12);
            theme.StatusBars.Background = light ? ColorMath.Darken(page, 0.10) : ColorMath.Darken(page, 0.06);

            theme.PrimaryLight = Pair(ColorMath.Lighten(primary, ShadeStep));
            theme.PrimaryMid = Pair(primary);
            theme.PrimaryDark = Pair(ColorMath.Darken(primary, ShadeStep));
            theme.SecondaryMid = Pair(secondary);
            return theme;
        }

        internal static ColorPair Pair(Color color)
        {
            return new ColorPair(color, color.IsLightColor() ? Colors.Black : Colors.White);
        }
    }

    public class CardColors
    {
        public ColorReference Background { get; internal set; }
    }

    public class ToolBarColors
    {
        public ColorReference Separator { get; internal set; }
    }

    public class DataGridColors
    {
        public ColorReference RowHoverBackground { get; internal set; }
    }

    public class TextBoxColors
    {
        public ColorReference HoverBackground { get; internal set; }
    }

    public class SeparatorColors
    {
        public ColorReference Background { get; internal set; }
    }

    public class StatusBarColors
    {
        public ColorReference Background { get; internal set; }
    }
}
