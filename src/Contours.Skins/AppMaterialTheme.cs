/*
 * Builds the Material Design colour dictionary for a base theme and primary colour, and reads back
 * the primary and secondary shades the library derived from it. The public constructor reads
 * AppTheme's current settings and also publishes itself as Current. The private one only builds.
 * ShownFor and ShownDarkFor build throwaway instances through the private constructor and keep
 * their two shades in a static cache, so asking about a colour never changes Current.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace CyreNia.Skins
{
    public class AppMaterialTheme : CustomColorTheme
    {
        public static AppMaterialTheme Current { get; internal set; }

        public AppMaterialTheme()
            : this(AppTheme.IsLight, AppTheme.PrimaryColor)
        {
            Current = this;
        }

        private AppMaterialTheme(bool light, Color primary)
        {
            ForLight = light;
            ThemeColour = primary;
            ColorAdjustment = new ColorAdjustment();

            BaseTheme = light ? MaterialDesignThemes.Wpf.BaseTheme.Light : MaterialDesignThemes.Wpf.BaseTheme.Dark;
            PrimaryColor = primary;
            SecondaryColor = AppTheme.SecondaryFor(primary);
        }

        public bool ForLight { get; private set; }

        public Color ThemeColour { get; private set; }

        public Color PrimaryMid
        {
            get { return Shade("MaterialDesign.Brush.Primary"); }
        }

        public Color PrimaryDark
        {
            get { return Shade("MaterialDesign.Brush.Primary.Dark"); }
        }

        public Color SecondaryMid
        {
            // Unlike the primary shades, the fallback here is the secondary colour AppTheme
            // derives from ThemeColour, which is the same colour the constructor set as
            // SecondaryColor.
            get { return Shade("MaterialDesign.Brush.Secondary", AppTheme.SecondaryFor(ThemeColour)); }
        }

        public static Color ShownFor(bool light, Color primary)
        {
            return Shades(light, primary).Item1;
        }

        public static Color ShownDarkFor(bool light, Color primary)
        {
            return Shades(light, primary).Item2;
        }

        /// <summary>
        /// Keyed by base (true for light) and primary colour; each value holds the mid shade, then
        /// the dark shade. Nothing in this class ever removes an entry.
        /// </summary>
        private static readonly Dictionary<Tuple<bool, Color>, Tuple<Color, Color>> shown
            = new Dictionary<Tuple<bool, Color>, Tuple<Color, Color>>();

        // Built themes are remembered per base and primary colour, so repeated requests
        // for the same pair do not build the theme again.
        private static Tuple<Color, Color> Shades(bool light, Color primary)
        {
            var key = Tuple.Create(light, primary);
            Tuple<Color, Color> cached;
            if (!shown.TryGetValue(key, out cached))
            {
                var theme = new AppMaterialTheme(light, primary);
                // For example, ShownFor(true, c) fills the entry for (true, c), and a later
                // ShownDarkFor(true, c) reads Item2 of that same entry.
                cached = Tuple.Create(theme.PrimaryMid, theme.PrimaryDark);
                shown[key] = cached;
            }
            return cached;
        }

        private Color Shade(string key)
        {
            return Shade(key, ThemeColour);
        }

        private Color Shade(string key, Color otherwise)
        {
            // Reads through the theme's own indexer; a missing entry or anything other than a
            // SolidColorBrush yields the fallback colour.
            var brush = this[key] as SolidColorBrush;
            return brush == null ? otherwise : brush.Color;
        }
    }
}
