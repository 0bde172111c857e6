// Stand-in for MaterialDesignThemes.Wpf.PackIcon (MaterialDesignInXaml toolkit), not the real library: written
// from how Contours uses it (Kind set in code and XAML, Width/Height/Opacity, Foreground through a resource
// reference; used as a MenuItem icon). It draws no vector art: it writes one plain symbol for its Kind, in its
// Foreground, sized to fit the control (16 by 16 unless told otherwise).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public class PackIcon : Control
    {
        private const double DefaultSize = 16;

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            "Kind", typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

        // A symbol for the kinds a plain letter would not tell apart; every other kind shows its first letter.
        private static readonly Dictionary<PackIconKind, string> Symbols = new Dictionary<PackIconKind, string>
        {
            { PackIconKind.Alert, "\u26A0" },
            { PackIconKind.AlertCircle, "\u2716" },
            { PackIconKind.InformationCircle, "\u2139" },
            { PackIconKind.Eye, "\u25C9" },
            { PackIconKind.EyeOff, "\u25CE" },
            { PackIconKind.EyeOutline, "\u25CB" },
            { PackIconKind.Circle, "\u25CF" },
            { PackIconKind.Plus, "+" },
            { PackIconKind.DeleteOutline, "\u2715" },
            { PackIconKind.ArrowRightBold, "\u2192" },
            { PackIconKind.Download, "\u2193" },
        };

        public PackIconKind Kind
        {
            get { return (PackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            return new Size(Math.Min(DefaultSize, constraint.Width), Math.Min(DefaultSize, constraint.Height));
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            return arrangeBounds;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            double size = Math.Min(ActualWidth, ActualHeight);
            if (size <= 0 || Foreground == null)
            {
                return;
            }

            string symbol;
            if (!Symbols.TryGetValue(Kind, out symbol))
            {
                symbol = Kind.ToString().Substring(0, 1);
            }

            var text = new FormattedText(symbol, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
                size * 0.8, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            drawingContext.DrawText(text, new Point((ActualWidth - text.Width) / 2, (ActualHeight - text.Height) / 2));
        }
    }
}
