// CyreNia/View/LiveControlBlock.xaml.cs
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Settings = CyreNia.Properties.Settings;

namespace CyreNia.View
{
    public partial class LiveControlBlock : UserControl
    {
        /// <summary>
        /// The block is docked by its right edge, so X holds the negated distance from the host's
        /// right and Shown undoes the sign.
        /// </summary>
        private readonly TranslateTransform offset = new TranslateTransform();
        private FrameworkElement host;

        public LiveControlBlock()
        {
            InitializeComponent();
            RenderTransform = offset;
            Loaded += LiveControlBlock_Loaded;
            Unloaded += LiveControlBlock_Unloaded;
            // Clamping uses the block's own size, so a resize must place it again or it could poke
            // past the host.
            SizeChanged += (s, e) => PlaceSaved();
        }

        /// <summary>The card's current place as (distance from the host's right, distance from its top).</summary>
        public Point Shown => new Point(-offset.X, offset.Y);

        private void LiveControlBlock_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a FrameworkElement parent, nothing is clamped and the saved values are used
            // as they are.
            host = Parent as FrameworkElement;
            if (host != null) host.SizeChanged += Host_SizeChanged;
            PlaceSaved();
        }

        internal void PlaceSaved()
        {
            if (Grip.IsDragging) return;        // never fight the corner the thumb is holding under the cursor
            var s = Settings.Default;
            var place = host == null
                ? new Point(s.LiveBlockRight, s.LiveBlockTop)
                : LiveBlockPlace.FromEdges(s.LiveBlockRight, s.LiveBlockTop, s.LiveBlockLeft, s.LiveBlockBottom,
                                           ActualWidth, ActualHeight, host.ActualWidth, host.ActualHeight);
            Place(place.X, place.Y);
        }

        private void LiveControlBlock_Unloaded(object sender, RoutedEventArgs e)
        {
            // Dropping the handler and the host stops a detached host from keeping this block
            // alive and from clamping later moves.
            if (host != null) host.SizeChanged -= Host_SizeChanged;
            host = null;
        }

        private void Host_SizeChanged(object sender, SizeChangedEventArgs e) => PlaceSaved();

        // The block is docked by its right edge, so a drag to the left moves it left.
        private void Grip_DragDelta(object sender, DragDeltaEventArgs e)
            => Place(Shown.X - e.HorizontalChange, Shown.Y + e.VerticalChange);

        private void Grip_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            var s = Settings.Default;
            // Right and top are always stored; the other two edges are updated only when a host is
            // known.
            s.LiveBlockRight = Shown.X;
            s.LiveBlockTop = Shown.Y;
            if (host != null)
            {
                var edges = LiveBlockPlace.NearestEdges(Shown.X, Shown.Y,
                                                        ActualWidth, ActualHeight, host.ActualWidth, host.ActualHeight);
                s.LiveBlockLeft = edges.X;
                s.LiveBlockBottom = edges.Y;
            }
            s.Save();
        }

        internal void Place(double right, double top)
        {
            var p = host == null ? new Point(right, top)
                : LiveBlockPlace.Inside(right, top, ActualWidth, ActualHeight, host.ActualWidth, host.ActualHeight);
            offset.X = -p.X;
            offset.Y = p.Y;
        }
    }

    /// <summary>Pure geometry for the Live Control block.</summary>
    public static class LiveBlockPlace
    {
        /// <summary>Clamp the requested place so the whole block stays inside the chart host.</summary>
        public static Point Inside(double right, double top, double width, double height,
                                   double hostWidth, double hostHeight)
            => new Point(Clamp(right, hostWidth - width), Clamp(top, hostHeight - height));

        /// <summary>Which edge the block should dock to for this (already clamped) place.
        /// A negative coordinate is the sentinel for "this edge has no docked value".</summary>
        public static Point NearestEdges(double right, double top, double width, double height,
                                         double hostWidth, double hostHeight)
        {
            // Example: host 800×600, block 200×100, right 500, top 50: left gap 100 < 500 gives
            // left 100; bottom 450 is not < 50, so -1. Ties keep right/top.
            double bottom = hostHeight - height - top;
            return new Point(hostWidth - width - right < right ? Math.Max(0, hostWidth - width - right) : -1,
                             bottom < top ? Math.Max(0, bottom) : -1);
        }

        /// <summary>Rebuild the current place from one vertical edge and one horizontal edge, then keep it
        /// on screen – so switching layouts never strands the block off the host.</summary>
        public static Point FromEdges(double right, double top, double left, double bottom,
                                      double width, double height, double hostWidth, double hostHeight)
        {
            // Zero is a real docked distance, so only a negative value means "not docked".
            // Example: host 800, block 200, left 100 gives right 500.
            if (left >= 0) right = hostWidth - width - left;        // docked to the left edge instead
            if (bottom >= 0) top = hostHeight - height - bottom;    // docked to the bottom edge instead
            return Inside(right, top, width, height, hostWidth, hostHeight);
        }

        /// <summary>
        /// NaN becomes 0. A block wider than the host gets max 0, so it is pinned to the right/top
        /// edge. Example: Clamp(700, 600) is 600.
        /// </summary>
        private static double Clamp(double v, double max)
            => double.IsNaN(v) ? 0 : Math.Max(0, Math.Min(v, Math.Max(0, max)));
    }
}
