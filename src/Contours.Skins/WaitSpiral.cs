/*
 * Draws the waiting helix as prebuilt frames from WaitSpiralFrames, centred in a square whose side
 * is the smaller of width and height. Visibility changes and unloading call Follow, which starts
 * or stops a 30-per-second timer and a stopwatch. Each tick asks which frame is due and redraws
 * only when it differs from the frame last drawn. When not animating, including when Windows'
 * client-area animation is off, a still frame is drawn instead. Frames are requested for the
 * colour of the nearest opaque background, found by walking up the element tree.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyreNia.View
{
    // An animated helix shown while work is in progress; it only runs while visible.
    public class WaitSpiral : FrameworkElement
    {
        private DispatcherTimer timer;

        /// <summary>
        /// About 33.3 ms, so at most 30 frame checks per second.
        /// </summary>
        internal static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(1000d / 30);

        public WaitSpiral()
        {
            IsHitTestVisible = false;
            Focusable = false;
            IsVisibleChanged += WaitSpiral_IsVisibleChanged;
            // Unloading stops the timer even if no visibility change came first.
            Unloaded += WaitSpiral_Unloaded;
        }

        private readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// -1 matches no frame, so the first tick after a start always redraws.
        /// </summary>
        private int shownFrame = -1;

        internal bool Animating
        {
            get { return timer != null && timer.IsEnabled; }
        }

        private void WaitSpiral_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Follow(IsVisible);
        }

        private void WaitSpiral_Unloaded(object sender, RoutedEventArgs e)
        {
            Follow(false);
        }

        internal void Follow(bool shown)
        {
            // Animates only when shown and when Windows' client-area animation is on;
            // otherwise a still frame is drawn.
            if (shown && SystemParameters.ClientAreaAnimation)
            {
                if (timer == null)
                {
                    timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
                        { Interval = Tick };
                    timer.Tick += Timer_Tick;
                }

                if (!timer.IsEnabled)
                {
                    // Restarting the clock makes every start begin at time zero.
                    clock.Restart();
                    shownFrame = -1;
                    timer.Start();
                }
            }
            else if (timer != null)
            {
                timer.Stop();
                clock.Stop();
            }
            // Redraws in every case, so the control switches between animated and still frames at
            // once.
            InvalidateVisual();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Redraw only when the frame due has changed.
            if (WaitSpiralFrames.FrameAt(clock.Elapsed.TotalSeconds) != shownFrame) InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            var size = Math.Min(RenderSize.Width, RenderSize.Height);
            // Also returns for NaN sizes, since every comparison with NaN is false.
            if (!(size > 0)) return;

            var back = Backdrop();
            Drawing frame;
            if (Animating)
            {
                // Records the frame drawn so Timer_Tick can tell when the next one is due.
                shownFrame = WaitSpiralFrames.FrameAt(clock.Elapsed.TotalSeconds);
                frame = WaitSpiralFrames.For(size, back)[shownFrame];
            }
            else
            {
                frame = WaitSpiralFrames.Still(size, back);
            }

            // Centre the square frame in the space given.
            var left = (RenderSize.Width - size) / 2;
            // For a 200 × 120 area, size is 120, left is 40 and top is 0.
            var top = (RenderSize.Height - size) / 2;
            var shifted = left != 0 || top != 0;
            if (shifted) dc.PushTransform(new TranslateTransform(left, top));
            dc.DrawDrawing(frame);
            if (shifted) dc.Pop();
        }

        // The colour of the nearest ancestor with an opaque solid background, or null.
        internal Color? Backdrop()
        {
            DependencyObject d = this;
            while ((d = ParentOf(d)) != null)
            {
                var panel = d as System.Windows.Controls.Panel;
                // A Panel's background is used as is; other elements are tried as a Border, then
                // as a Control.
                var background = panel != null ? panel.Background
                    : (d as System.Windows.Controls.Border)?.Background
                      ?? (d as System.Windows.Controls.Control)?.Background;
                var brush = background as SolidColorBrush;
                // Translucent backgrounds are skipped and the walk goes on upwards: the colour's
                // alpha must be at least 240 and the brush opacity at least .94.
                if (brush != null && brush.Color.A >= 240 && brush.Opacity >= .94)
                {
                    return brush.Color;
                }
            }
            return null;
        }

        private static DependencyObject ParentOf(DependencyObject d)
        {
            // Non-visual objects have no visual parent and go through the logical tree; a visual
            // with no visual parent also falls back to its logical parent.
            var parent = d is Visual ? VisualTreeHelper.GetParent(d) : null;
            return parent ?? LogicalTreeHelper.GetParent(d);
        }
    }

}
