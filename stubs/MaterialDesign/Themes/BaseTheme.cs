// Stand-in for MaterialDesignThemes.Wpf.BaseTheme (MaterialDesignInXaml toolkit), not the real library: written
// from how Contours calls it (Theme.Create and CustomColorTheme.BaseTheme take Light or Dark).
namespace MaterialDesignThemes.Wpf
{
    public enum BaseTheme
    {
        Light,
        Dark
    }
}
