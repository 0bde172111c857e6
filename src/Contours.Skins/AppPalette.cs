/*
 * Supplies the app's own colour resources. The constructor loads the light or dark colour XAML,
 * then overwrites a fixed set of keys with frozen brushes computed from a Material Design Theme
 * for the same base and primary colour. Because Source is assigned first, the computed brushes
 * replace any entries with the same keys that the XAML defined. Selection and highlight colours
 * come from the applied AppMaterialTheme when one is given, so they match the shades the Material
 * Design controls show.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.Windows;
using System.Windows.Media;

namespace CyreNia.Skins
{
    public class AppPalette : ResourceDictionary
    {
        public const string DarkSource = "pack://application:,,,/Contours;component/Skins/CyreNia.Colors.xaml";
        public const string LightSource = "pack://application:,,,/Contours;component/Skins/CyreNia.Colors.Light.xaml";

        public AppPalette()
        {
            var light = AppTheme.IsLight;
            Source = new Uri(light ? LightSource : DarkSource);

            AddThemeBrushes(this, light, AppTheme.PrimaryColor, AppMaterialTheme.Current);
        }

        /// <summary>
        /// Can fill any dictionary, not only a palette; the secondary colour handed to Theme.Create
        /// is not used by any brush written here.
        /// </summary>
        internal static void AddThemeBrushes(ResourceDictionary into, bool light, Color primary, AppMaterialTheme applied = null)
        {
            var theme = Theme.Create(light ? BaseTheme.Light : BaseTheme.Dark, primary, Colors.DarkGreen);

            Put(into, Colour(theme.Foreground), 1, "TextBrush", "SetupCardTitleBrush", "GridRowCurrentBorderBrush");
            Put(into, Colour(theme.ToolBars.Separator), 1, "SetupCardHeaderBrush");
            Put(into, Colour(theme.DataGrids.RowHoverBackground), 1, "GridRowHoverBrush");
            Put(into, Colour(theme.TextBoxes.HoverBackground), 1, "HoverFillBrush");
            Put(into, Colour(theme.Separators.Background), 1, "LineBrush", "MenuBarLineBrush", "StatusBarLineBrush", "ImportHeaderLineBrush", "ImportRowLineBrush");
            Put(into, Colour(theme.StatusBars.Background), 1, "StatusBarBackgroundBrush");

            var band = applied != null ? applied.PrimaryMid : theme.PrimaryMid.Color;
            var rowColour = applied != null ? applied.PrimaryDark : theme.PrimaryDark.Color;
            Put(into, rowColour, 1, "SelectionBackgroundBrush");
            // Opacity is set on the brush, not the colour: here the selection colour at half
            // strength, and the drag and drop brushes below at 18 % and 35 %.
            Put(into, rowColour, .5, "GridRowInactiveSelectionBrush");
            Put(into, band, .18, "ConnectionsDropTargetBrush");
            Put(into, band, .35, "ConnectionsDragSourceBrush");
            Put(into, band, .2, "TickStripBrush");

            // Besides the brushes, the raw Color values are stored too, with
            // SelectionBackgroundColor equal to DarkerSelectedColor.
            into["SelectedColor"] = band;
            into["DarkerSelectedColor"] = rowColour;
            into["SelectionBackgroundColor"] = rowColour;
        }

        private static Color Colour(ColorReference reference)
        {
            // A reference with no resolved colour becomes Transparent rather than failing.
            return reference.Color ?? Colors.Transparent;
        }

        private static void Put(ResourceDictionary into, Color colour, double opacity, params string[] keys)
        {
            foreach (var key in keys)
            {
                // Each key gets its own brush instance; freezing makes it immutable and usable
                // from any thread.
                var brush = new SolidColorBrush(colour) { Opacity = opacity };
                brush.Freeze();
                into[key] = brush;
            }
        }

        /// <summary>
        /// Lists the seventeen brush keys AddThemeBrushes writes; the three Color entries are not
        /// in it, so both lists must change together.
        /// </summary>
        public static readonly string[] MadeKeys =
        {
            "TextBrush", "SetupCardTitleBrush", "GridRowCurrentBorderBrush", "SetupCardHeaderBrush",
            "GridRowHoverBrush", "HoverFillBrush", "LineBrush", "MenuBarLineBrush", "StatusBarLineBrush",
            "ImportHeaderLineBrush", "ImportRowLineBrush", "StatusBarBackgroundBrush",
            "SelectionBackgroundBrush", "GridRowInactiveSelectionBrush", "ConnectionsDropTargetBrush",
            "ConnectionsDragSourceBrush", "TickStripBrush"
        };
    }
}
