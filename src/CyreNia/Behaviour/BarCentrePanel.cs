using System;
using System.Windows;
using System.Windows.Controls;

namespace CyreNia.Behaviour
{
    /// <summary>A panel for the topic bar: child 0 at the left edge, child 2 at the right edge, child 1 between them, centred in the panel where the gap between the ends allows.</summary>
    /// <remarks>
    /// The left end is measured at its natural width; the right end is measured leaving CentreMinWidth free for the centre; the centre takes what is left.
    /// </remarks>
    public class BarCentrePanel : Panel
    {
        public static readonly DependencyProperty CentreMinWidthProperty =
            DependencyProperty.Register(nameof(CentreMinWidth), typeof(double), typeof(BarCentrePanel),
                new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>The width kept free for the centre child when the right end is measured.</summary>
        public double CentreMinWidth
        {
            get { return (double)GetValue(CentreMinWidthProperty); }
            set { SetValue(CentreMinWidthProperty, value); }
        }

        private UIElement Part(int index)
        {
            // Returns null for a missing index, so a panel with fewer than three children still
            // lays out, and the absent ends count as zero width.
            return index < InternalChildren.Count ? InternalChildren[index] : null;
        }

        protected override Size MeasureOverride(Size available)
        {
            UIElement left = Part(0);
            UIElement centre = Part(1);
            UIElement right = Part(2);
            bool unbounded = double.IsInfinity(available.Width);

            //Left end first at its natural width; the right end leaves the centre its minimum.
            double leftWidth = 0, centreWidth = 0, rightWidth = 0, height = 0;
            if (left != null)
            {
                // Infinite width means the left end always gets its natural width, however narrow
                // the panel is.
                left.Measure(new Size(double.PositiveInfinity, available.Height));
                leftWidth = left.DesiredSize.Width;
                height = Math.Max(height, left.DesiredSize.Height);
            }
            if (right != null)
            {
                // Example: available 500, left 120 and CentreMinWidth 100 give the right end at
                // most 280. Clamped at 0 when the left end alone overflows.
                right.Measure(new Size(unbounded ? double.PositiveInfinity : Math.Max(0, available.Width - leftWidth - CentreMinWidth), available.Height));
                rightWidth = right.DesiredSize.Width;
                height = Math.Max(height, right.DesiredSize.Height);
            }

            //Centre takes what is left.
            if (centre != null)
            {
                // The centre is offered only what both ends left. With 500, 120 and 200, it gets
                // 180.
                centre.Measure(new Size(unbounded ? double.PositiveInfinity : Math.Max(0, available.Width - leftWidth - rightWidth), available.Height));
                centreWidth = centre.DesiredSize.Width;
                height = Math.Max(height, centre.DesiredSize.Height);
            }

            // The desired width is the sum of the three parts, so an unbounded parent sizes the
            // panel to fit them all.
            return new Size(leftWidth + centreWidth + rightWidth, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            UIElement left = Part(0);
            UIElement centre = Part(1);
            UIElement right = Part(2);

            double leftWidth = left != null ? Math.Min(left.DesiredSize.Width, finalSize.Width) : 0;
            // The right end is clipped to what the left end leaves, so the two ends never overlap.
            double rightWidth = right != null ? Math.Min(right.DesiredSize.Width, Math.Max(0, finalSize.Width - leftWidth)) : 0;

            if (left != null)
            {
                left.Arrange(new Rect(0, 0, leftWidth, finalSize.Height));
            }
            if (right != null)
            {
                right.Arrange(new Rect(finalSize.Width - rightWidth, 0, rightWidth, finalSize.Height));
            }
            if (centre != null)
            {
                double x, width;
                Place(finalSize.Width, leftWidth, rightWidth, centre.DesiredSize.Width, out x, out width);
                centre.Arrange(new Rect(x, 0, width, finalSize.Height));
            }

            return finalSize;
        }

        /// <summary>Where the centre goes: between the arranged ends, as wide as it wants up to the gap between them, and centred in the whole panel as far as the gap allows. Returned as x and width.</summary>
        public static void Place(double total, double left, double right, double centre, out double x, out double width)
        {
            double lo = left;
            // hi is never below lo, so the gap and the centre width are never negative when the
            // ends fill the panel.
            double hi = Math.Max(lo, total - right);
            width = Math.Max(0, Math.Min(centre, hi - lo));
            // Example: total 600, left 100, right 200, centre 150 gives x 225, truly centred. With
            // left 300 and right 100, centring wants 225, which is clamped up to lo, so x is 300.
            x = Math.Max(lo, Math.Min(hi - width, (total - width) / 2));
        }
    }
}
