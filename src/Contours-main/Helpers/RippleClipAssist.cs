/*
 * An attached Refresh flag that, when true, hooks an element's Loaded and SizeChanged events. On
 * each event it finds the first MaterialDesign Ripple in the element's visual tree and makes the
 * Ripple's Clip binding read its source again. It does this once right away and once more at
 * Loaded priority, so a clip worked out from sizes catches up with the layout that follows.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyreNia.Helpers
{
    /// <summary>
    /// Re-reads the bound clip of the ripple inside a button whenever the button loads or changes size,
    /// so the ripple's clip follows the button's current size.
    /// </summary>
    public static class RippleClipAssist
    {
        public static readonly DependencyProperty RefreshProperty =
            DependencyProperty.RegisterAttached("Refresh", typeof(bool), typeof(RippleClipAssist),
                new PropertyMetadata(false, OnRefreshChanged));

        public static bool GetRefresh(DependencyObject d)
        {
            return (bool)d.GetValue(RefreshProperty);
        }

        public static void SetRefresh(DependencyObject d, bool value)
        {
            d.SetValue(RefreshProperty, value);
        }

        /// <summary>
        /// Handlers are removed before any are added, so setting true twice never subscribes twice,
        /// and setting false leaves none. Targets that are not a FrameworkElement are ignored.
        /// </summary>
        private static void OnRefreshChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement button = d as FrameworkElement;
            if (button == null) return;

            button.SizeChanged -= Button_SizeChanged;
            button.Loaded -= Button_Loaded;

            if ((bool)e.NewValue == false) return;

            button.SizeChanged += Button_SizeChanged;
            button.Loaded += Button_Loaded;
        }

        private static void Button_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Refresh((FrameworkElement)sender);
        }

        private static void Button_Loaded(object sender, RoutedEventArgs e)
        {
            Refresh((FrameworkElement)sender);
        }

        internal static void Refresh(FrameworkElement button)
        {
            // Once now, and once more after layout has run.
            UpdateClip(button);

            // Loaded priority runs after the dispatcher's layout work, so this second pass sees
            // the settled sizes.
            button.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() =>
            {
                UpdateClip(button);
            }));
        }

        private static void UpdateClip(DependencyObject element)
        {
            Ripple ripple = FindRipple(element);
            if (ripple == null) return;

            BindingExpression expression = BindingOperations.GetBindingExpression(ripple, UIElement.ClipProperty);
            // UpdateTarget pushes the binding's current source value into Clip. A Ripple whose
            // Clip is not bound is left as it is.
            if (expression != null) expression.UpdateTarget();
        }

        /// <summary>
        /// Searches depth-first in child order and returns the first Ripple reached. The starting
        /// element itself is not tested, and the result is null when there is none.
        /// </summary>
        private static Ripple FindRipple(DependencyObject d)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(d, i);
                Ripple ripple = child as Ripple ?? FindRipple(child);
                if (ripple != null) return ripple;
            }
            return null;
        }
    }
}
