using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace CyreNia.Helpers
{
    /// <summary>
    /// Commits a TextBox's or ComboBox's binding source on Return, and a ComboBox's also when its
    /// selection changes, so the model sees the value without the operator leaving the field.
    /// </summary>
    public static class EnterKeyUpdatesSource
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool),
                typeof(EnterKeyUpdatesSource), new PropertyMetadata(false, OnIsEnabledChanged));

        public static bool GetIsEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsEnabledProperty, value);
        }

        static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Control control = d as Control;
            // Only a TextBox or ComboBox is wired. Setting the property on anything else has no
            // effect.
            if (!(control is TextBox) && !(control is ComboBox)) return;

            // Removed before adding, so setting true twice leaves one handler and false leaves
            // none.
            control.KeyDown -= Control_KeyDown;
            if ((bool)e.NewValue)
            {
                control.KeyDown += Control_KeyDown;
            }

            ComboBox combo = control as ComboBox;
            if (combo == null) return;

            combo.SelectionChanged -= ComboBox_SelectionChanged;
            if ((bool)e.NewValue)
            {
                combo.SelectionChanged += ComboBox_SelectionChanged;
            }
        }

        static void Control_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return commits. The key is not marked handled, so it keeps routing.
            if (e.Key != Key.Return) return;

            UpdateSource((Control)sender);
        }

        static void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Deferred so the new selection has reached the ComboBox's Text before the source is written.
            ComboBox comboBox = (ComboBox)sender;
            comboBox.Dispatcher.BeginInvoke(DispatcherPriority.Input,
                new System.Action(() => UpdateSource(comboBox)));
        }

        /// <summary>
        /// Commits the TextBox or ComboBox that has logical focus within the scope.
        /// </summary>
        public static void CommitFocused(DependencyObject scope)
        {
            // Takes the logical focus in the scope given. Null, or any other kind of element,
            // commits nothing.
            Control focused = FocusManager.GetFocusedElement(scope) as Control;
            if (focused is TextBox || focused is ComboBox)
            {
                UpdateSource(focused);
            }
        }

        static void UpdateSource(Control control)
        {
            // A ComboBox commits its Text binding. A combo bound only through SelectedItem or
            // SelectedValue is not committed here.
            DependencyProperty valueProperty = control is ComboBox
                ? ComboBox.TextProperty
                : TextBox.TextProperty;

            BindingExpression bindingExpression = control.GetBindingExpression(valueProperty);
            // A control with no binding on that property is left as it is.
            if (bindingExpression != null)
            {
                bindingExpression.UpdateSource();
            }
        }
    }
}
