using System;
using System.Windows;
using System.Windows.Controls;

namespace CyreNia.Behaviour
{
    /// <summary>A Decorator that measures its child but reports no width to its parent, so it never grows the available width and a ScrollViewer's horizontal bar stays away. It still measures its child at the offered width (arrange repeats that measure whenever the width changes), and still reports the child's height so parents can position the children below.</summary>
    public class ZeroWidthDecorator : Decorator
    {
        /// <summary>
        /// Infinite until the first arrange, so the first measure is bounded only by the offered
        /// size.
        /// </summary>
        private double childWidth = double.PositiveInfinity;
        private double childHeight = double.PositiveInfinity;

        /// <summary>
        /// When set, the child is measured at the offered height rather than at an unlimited
        /// height.
        /// </summary>
        public bool ConstrainHeight { get; set; }

        /// <summary>Also report no height, so the parent cannot grow behind it. The child is measured within the size it was last arranged at.</summary>
        public bool NoHeight { get; set; }

        protected override Size MeasureOverride(Size constraint)
        {
            UIElement child = Child;
            if (child == null)
            {
                return new Size(0, 0);
            }

            if (NoHeight)
            {
                //Measure the child within the offered size and the size it was last arranged at, but report no size back.
                child.Measure(new Size(Math.Min(constraint.Width, childWidth), Math.Min(constraint.Height, childHeight)));
                return new Size(0, 0);
            }

            //Measure the child at the offered width for the height, but report no width.
            child.Measure(new Size(Math.Min(constraint.Width, childWidth), ChildHeight(constraint.Height)));
            // Reports width 0, so the parent never widens for the child, while the child's height
            // still counts.
            return new Size(0, child.DesiredSize.Height);
        }

        /// <summary>The height handed to the child: the offered height when ConstrainHeight or NoHeight is set, otherwise infinity.</summary>
        private double ChildHeight(double offered)
        {
            return ConstrainHeight || NoHeight ? offered : double.PositiveInfinity;
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            UIElement child = Child;
            if (child == null)
            {
                return arrangeSize;
            }

            //When the arranged width (or, with NoHeight, the height) changes, remember it and measure the child again at that size.
            if (Math.Abs(arrangeSize.Width - childWidth) > 0.1 || (NoHeight && Math.Abs(arrangeSize.Height - childHeight) > 0.1))
            {
                childWidth = arrangeSize.Width;
                if (NoHeight)
                {
                    childHeight = arrangeSize.Height;
                }
                child.Measure(new Size(childWidth, ChildHeight(arrangeSize.Height)));
            }
            // The child gets the full arranged size, although no width was reported for it.
            child.Arrange(new Rect(arrangeSize));

            return arrangeSize;
        }
    }
}
