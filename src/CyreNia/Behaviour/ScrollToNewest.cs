using System.Windows;
using System.Windows.Controls;

namespace CyreNia.Behaviour
{
    /// <summary>Keeps a scroll viewer showing the newest items when it grows: whenever its content height increases it scrolls to the end.</summary>
    public static class ScrollToNewest
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(ScrollToNewest),
                new PropertyMetadata(false, IsEnabledChanged));

        public static bool GetIsEnabled(DependencyObject element)
        {
            return (bool)element.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(DependencyObject element, bool value)
        {
            element.SetValue(IsEnabledProperty, value);
        }

        private static void IsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ScrollViewer scroller = d as ScrollViewer;
            // Elements other than ScrollViewer are ignored.
            if (scroller == null)
            {
                return;
            }

            //Remove first so enabling, disabling and re-enabling never stacks handlers.
            scroller.ScrollChanged -= Scroller_ScrollChanged;
            if ((bool)e.NewValue)
            {
                scroller.ScrollChanged += Scroller_ScrollChanged;
            }
        }

        private static void Scroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only growth of the content scrolls. Shrinking content, or a scroll that moves only
            // the offset, leaves the position as it is, so ScrollToEnd does not set itself off
            // again.
            if (e.ExtentHeightChange > 0)
            {
                ((ScrollViewer)sender).ScrollToEnd();
            }
        }
    }
}
