/*
 * An attached boolean that, when true on a MaterialDesign PopupBox, closes the box's popup
 * whenever the box itself becomes hidden. Changing the property wires or unwires a handler on
 * IsVisibleChanged, and that handler clears IsPopupOpen on the change to hidden.
 */
using System.Windows;

namespace CyreNia.Behaviour
{
    public static class PopupBoxAssist
    {
        public static readonly DependencyProperty ClosesWhenHiddenProperty =
            DependencyProperty.RegisterAttached("ClosesWhenHidden", typeof(bool), typeof(PopupBoxAssist), new PropertyMetadata(false, OnClosesWhenHiddenChanged));

        public static bool GetClosesWhenHidden(DependencyObject obj)
        {
            return (bool)obj.GetValue(ClosesWhenHiddenProperty);
        }

        public static void SetClosesWhenHidden(DependencyObject obj, bool value)
        {
            obj.SetValue(ClosesWhenHiddenProperty, value);
        }

        private static void OnClosesWhenHiddenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MaterialDesignThemes.Wpf.PopupBox popupBox = d as MaterialDesignThemes.Wpf.PopupBox;
            if (popupBox == null)
            {
                return;
            }

            // Removing before adding keeps repeated toggling from stacking handlers, and a false
            // value leaves none attached.
            popupBox.IsVisibleChanged -= OnIsVisibleChanged;
            if ((bool)e.NewValue)
            {
                popupBox.IsVisibleChanged += OnIsVisibleChanged;
            }
        }

        private static void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            MaterialDesignThemes.Wpf.PopupBox popupBox = (MaterialDesignThemes.Wpf.PopupBox)sender;
            if (!(bool)e.NewValue && popupBox.IsPopupOpen)
            {
                // SetCurrentValue changes the open state without replacing a binding or local
                // value on IsPopupOpen.
                popupBox.SetCurrentValue(MaterialDesignThemes.Wpf.PopupBox.IsPopupOpenProperty, false);
            }
        }
    }
}
