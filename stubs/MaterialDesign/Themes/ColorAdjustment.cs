// Stand-in for MaterialDesignThemes.Wpf.ColorAdjustment (MaterialDesignInXaml toolkit), not the real library:
// written from how Contours calls it (AppMaterialTheme sets `ColorAdjustment = new ColorAdjustment()` on its
// CustomColorTheme). When a theme has one, CustomColorTheme shifts the primary and secondary shades until they
// stand out from the page by at least ContrastRatio.
namespace MaterialDesignThemes.Wpf
{
    public class ColorAdjustment
    {
        /// <summary>The least contrast ratio (1..21) the shown shades keep against the page.</summary>
        internal double ContrastRatio
        {
            get { return 3.0; }
        }
    }
}
