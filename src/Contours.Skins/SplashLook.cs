/*
 * Gathers everything the splash screen draws with: colours and frozen brushes for page, text and
 * primary colour, floor and casing colours for the helix scene, the Roboto font, an icon, a logo,
 * a version line and where to centre the window. For computes the colour part from a base theme
 * and primary colour alone. FromSettings starts from For and adds the images and the centre taken
 * from the saved window bounds. Image loading never throws: a missing or unreadable resource
 * leaves its property null.
 */
using MaterialDesignThemes.Wpf;
using CyreNia.Skins;
using System;
using System.Windows;
using System.Windows.Media;

namespace CyreNia.View
{
    public sealed class SplashLook
    {
        public const double Width = 600;
        public const double Height = 360;

        internal const string FontName = "./Resources/Roboto/#Roboto";

        /// <summary>
        /// Pack URI of the MaterialDesignThemes.Wpf assembly; FontName is resolved relative to it,
        /// and the part after # names the family inside the font files.
        /// </summary>
        internal static Uri FontBase
        {
            get { return new Uri(System.IO.Packaging.PackUriHelper.UriSchemePack + "://application:,,,/" + LibraryAssemblyName + ";component/"); }
        }

        private const string LibraryAssemblyName = "MaterialDesignThemes.Wpf";

        public bool IsLight { get; private set; }

        public System.Windows.Media.Color Primary { get; private set; }
        public System.Windows.Media.Color PageColour { get; private set; }
        public System.Windows.Media.Color TextColour { get; private set; }

        public Brush Page { get; private set; }
        public Brush Text { get; private set; }
        public Brush SecondaryText { get; private set; }
        public Brush PrimaryBrush { get; private set; }

        public System.Windows.Media.Color Floor { get; private set; }

        /// <summary>
        /// Null means no casing is drawn; For sets it only for light looks.
        /// </summary>
        public Color? Casing { get; private set; }

        public FontFamily Font { get; private set; }

        public ImageSource Icon { get; private set; }

        public ImageSource WeldetoLogo { get; private set; }

        public string Version { get; private set; }

        /// <summary>
        /// Null when the saved window bounds cannot be restored.
        /// </summary>
        public Point? Centre { get; internal set; }

        public static SplashLook For(bool light, Color primary)
        {
            var theme = Theme.Create(light ? BaseTheme.Light : BaseTheme.Dark, primary, Colors.DarkGreen);

            // Fallback page colours for when the theme resolves no background: light grey for
            // light, dark grey for dark.
            var page = theme.Background.Color ?? (light ? Color.FromRgb(241, 241, 241) : Color.FromRgb(50, 50, 50));
            var text = theme.Foreground.Color ?? (light ? Colors.Black : Colors.White);
            // The primary brush uses the shade the Material Design theme shows for this colour,
            // not the raw primary.
            var shown = AppTheme.ShownFor(light, primary);

            // SecondaryText keeps the text colour at 62 % of its own alpha, so opaque text (A =
            // 255) gives round(0.62 × 255) = 158.
            var look = new SplashLook
            {
                IsLight = light,
                Primary = shown,
                PageColour = page,
                TextColour = text,
                Page = Frozen(page),
                Text = Frozen(text),
                SecondaryText = Frozen(WithAlpha(text, text.A / 255.0 * 0.62)),
                PrimaryBrush = Frozen(shown),
            };

            // A faint black on light pages and a faint white on dark ones; the scene uses it for
            // the floor grid, shadow and axis.
            look.Floor = light ? Color.FromArgb(28, 0, 0, 0) : Color.FromArgb(33, 255, 255, 255);
            look.Casing = light ? (Color?)Color.FromArgb(56, 0, 0, 0) : null;
            look.Font = new FontFamily(FontBase, FontName);
            look.Version = CyreNia.Localization.UIStrings.AboutDialogVersion + " " + typeof(SplashLook).Assembly.GetName().Version;
            return look;
        }

        public static SplashLook FromSettings()
        {
            var look = For(CyreNia.AppTheme.IsLight, CyreNia.AppTheme.PrimaryColor);
            look.Icon = LargestIcon("SplTapExeIcon.ico");
            look.WeldetoLogo = Picture("Weldeto logo horizontal.png");
            var settings = CyreNia.Properties.Settings.Default;
            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            look.Centre = CentreOn(settings.WindowLeft, settings.WindowTop,
                settings.WindowWidth, settings.WindowHeight, screen);
            return look;
        }

        internal static Point? CentreOn(double left, double top, double width, double height, Rect screen)
        {
            if (!WindowPlacement.CanRestore(left, top, width, height, screen)) return null;
            // The centre of the saved bounds; left 100, top 50, width 800 and height 600 give
            // (500, 350).
            return new Point(left + width / 2, top + height / 2);
        }

        private static ImageSource LargestIcon(string resource)
        {
            try
            {
                // Resolved relative to the application; a null stream or any exception below
                // yields null.
                var stream = Application.GetResourceStream(new Uri(resource, UriKind.Relative));
                if (stream == null) return null;

                using (stream.Stream)
                {
                    // OnLoad reads all pixels now, so the frames stay valid after the stream is
                    // disposed.
                    var decoder = new System.Windows.Media.Imaging.IconBitmapDecoder(
                        stream.Stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);

                    // The widest frame the icon holds.
                    System.Windows.Media.Imaging.BitmapFrame largest = null;
                    // Only a strictly wider frame replaces the current one, so among equal widths
                    // the first decoded is kept; an icon with no frames gives null.
                    foreach (var frame in decoder.Frames)
                        if (largest == null || frame.PixelWidth > largest.PixelWidth) largest = frame;
                    largest?.Freeze();
                    return largest;
                }
            }
            catch (Exception) { return null; }
        }

        private static ImageSource Picture(string resource)
        {
            try
            {
                var stream = Application.GetResourceStream(new Uri(resource, UriKind.Relative));
                if (stream == null) return null;

                using (stream.Stream)
                {
                    // OnLoad caching together with Freeze lets the image outlive the stream and be
                    // shared across threads.
                    var image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.StreamSource = stream.Stream;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch (Exception) { return null; }
        }

        private static Brush Frozen(Color c) { var brush = new SolidColorBrush(c); brush.Freeze(); return brush; }

        internal static Color WithAlpha(Color c, double alpha)
        {
            // Alpha is a fraction clamped to 0..1 and scaled to 0..255: 0.62 becomes 158, -1
            // becomes 0 and 2 becomes 255.
            return Color.FromArgb((byte)Math.Round(Math.Max(0, Math.Min(1, alpha)) * 255), c.R, c.G, c.B);
        }
    }
}
