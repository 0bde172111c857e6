// Stand-in for MaterialDesignThemes.Wpf.CustomColorTheme (MaterialDesignInXaml toolkit), not the real library:
// written from how Contours calls it (AppMaterialTheme derives from it, sets BaseTheme, PrimaryColor,
// SecondaryColor and ColorAdjustment, and reads its brushes back by key; views look the same keys up as
// resources). Each time a property is set, and once a base and a primary colour are known, the dictionary is
// refilled with frozen SolidColorBrushes from Theme.Create under the keys below.
using System.Windows;
using System.Windows.Media;
using MaterialDesignColors.ColorManipulation;

namespace MaterialDesignThemes.Wpf
{
    public class CustomColorTheme : ResourceDictionary
    {
        public const string PrimaryKey = "MaterialDesign.Brush.Primary";
        public const string PrimaryLightKey = "MaterialDesign.Brush.Primary.Light";
        public const string PrimaryDarkKey = "MaterialDesign.Brush.Primary.Dark";
        public const string SecondaryKey = "MaterialDesign.Brush.Secondary";
        public const string ForegroundKey = "MaterialDesign.Brush.Foreground";
        public const string BackgroundKey = "MaterialDesign.Brush.Background";

        private BaseTheme? baseTheme;
        private Color? primaryColor;
        private Color? secondaryColor;
        private ColorAdjustment colorAdjustment;

        public BaseTheme? BaseTheme
        {
            get { return baseTheme; }
            set
            {
                baseTheme = value;
                Refill();
            }
        }

        public Color? PrimaryColor
        {
            get { return primaryColor; }
            set
            {
                primaryColor = value;
                Refill();
            }
        }

        /// <summary>The secondary colour; the primary colour stands in while it is not set.</summary>
        public Color? SecondaryColor
        {
            get { return secondaryColor; }
            set
            {
                secondaryColor = value;
                Refill();
            }
        }

        public ColorAdjustment ColorAdjustment
        {
            get { return colorAdjustment; }
            set
            {
                colorAdjustment = value;
                Refill();
            }
        }

        private void Refill()
        {
            if (!baseTheme.HasValue || !primaryColor.HasValue)
            {
                return;
            }

            bool light = baseTheme.Value == MaterialDesignThemes.Wpf.BaseTheme.Light;
            Color primary = primaryColor.Value;
            Color secondary = secondaryColor ?? primary;
            Theme theme = Theme.Create(baseTheme.Value, primary, secondary);
            Color page = theme.Background.Color ?? (light ? Colors.White : Colors.Black);

            Put(PrimaryLightKey, Adjusted(theme.PrimaryLight.Color, page, light));
            Put(PrimaryKey, Adjusted(theme.PrimaryMid.Color, page, light));
            Put(PrimaryDarkKey, Adjusted(theme.PrimaryDark.Color, page, light));
            Put(SecondaryKey, Adjusted(theme.SecondaryMid.Color, page, light));
            Put(ForegroundKey, theme.Foreground.Color ?? (light ? Colors.Black : Colors.White));
            Put(BackgroundKey, page);
        }

        // Without a ColorAdjustment the shade is kept; with one it is darkened on a light page (lightened on a dark
        // one) in small steps until it reaches the wanted contrast, or cannot move further.
        private Color Adjusted(Color shade, Color page, bool light)
        {
            if (colorAdjustment == null)
            {
                return shade;
            }

            Color adjusted = shade;
            for (int step = 0; step < 50 && ColorMath.ContrastRatio(adjusted, page) < colorAdjustment.ContrastRatio; step++)
            {
                Color next = light ? ColorMath.Darken(adjusted, 0.02) : ColorMath.Lighten(adjusted, 0.02);
                if (next == adjusted)
                {
                    break;
                }
                adjusted = next;
            }
            return adjusted;
        }

        private void Put(string key, Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            this[key] = brush;
        }
    }
}
