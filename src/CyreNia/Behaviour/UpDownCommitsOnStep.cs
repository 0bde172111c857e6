using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace CyreNia.Behaviour
{
    // While an IntegerUpDown / DoubleUpDown field has focus, the up/down arrows only move the
    // number in the text, committing nothing: the value commits when you tab away or press Enter.
    // This commits the value on every arrow step instead.
    // Enabled per control via UpDownCommitsOnStep.IsEnabled.
    public static class UpDownCommitsOnStep
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(UpDownCommitsOnStep));

        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(UpDownCommitsOnStep), new PropertyMetadata(false, OnIsEnabledChanged));

        // True while the user has actually typed in the field (a text input, or a backspace/delete).
        // It separates typing from the arrows, which also change the value and so raise ValueChanged;
        // we commit on the arrows and hold typed edits back, so typing still behaves.
        private static readonly DependencyProperty TypingProperty =
            DependencyProperty.RegisterAttached("Typing", typeof(bool), typeof(UpDownCommitsOnStep), new PropertyMetadata(false));

        public static bool GetIsEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsEnabledProperty, value);
        }

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Control control = d as Control;
            if (control == null)
            {
                return;
            }

            // Drop any previous wiring first so enabling / disabling cannot stack handlers. ValueDescriptor
            // resolves an updater whatever its concrete type (it is generic, reached by reflection).
            control.PreviewTextInput -= OnPreviewTextInput;
            control.PreviewKeyDown -= OnPreviewKeyDown;
            control.Unloaded -= OnUnloaded;
            // Looked up before the NewValue check, so disabling also detaches the ValueChanged
            // handler.
            DependencyPropertyDescriptor descriptor = ValueDescriptor(control);
            if (descriptor != null)
            {
                descriptor.RemoveValueChanged(control, OnValueChanged);
            }

            if (!(bool)e.NewValue)
            {
                return;
            }

            // Without a descriptor, the key handlers are not attached either, and the control
            // keeps its own commit-on-focus-loss behaviour.
            if (descriptor == null)
            {
                // No bindable Value property: the control falls back to committing on focus loss.
                Log.WarnFormat("UpDownCommitsOnStep: no Value property found on {0}; the arrows will not commit until focus leaves the field.", control.GetType().FullName);
                return;
            }

            control.PreviewTextInput += OnPreviewTextInput;
            control.PreviewKeyDown += OnPreviewKeyDown;
            control.Unloaded += OnUnloaded;
            // The descriptor keeps the control referenced while this handler is attached, which is
            // why Unloaded detaches it.
            descriptor.AddValueChanged(control, OnValueChanged);
        }

        private static void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Control control = (Control)sender;
            DependencyPropertyDescriptor descriptor = ValueDescriptor(control);
            if (descriptor != null)
            {
                descriptor.RemoveValueChanged(control, OnValueChanged);
            }
            control.PreviewTextInput -= OnPreviewTextInput;
            control.PreviewKeyDown -= OnPreviewKeyDown;
            control.Unloaded -= OnUnloaded;
            control.Loaded -= OnLoaded;
            // Everything is detached on unload. A one-shot Loaded handler re-attaches it if the
            // control is shown again. Removing it first keeps repeated unloads from adding it
            // twice.
            control.Loaded += OnLoaded;
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            Control control = (Control)sender;
            control.Loaded -= OnLoaded;
            DependencyPropertyDescriptor descriptor = ValueDescriptor(control);
            // If the behaviour was disabled while the control was unloaded, nothing is
            // re-attached.
            if (!GetIsEnabled(control) || descriptor == null)
            {
                return;
            }
            // Removing before adding keeps a Loaded that follows an earlier re-attach from
            // stacking handlers.
            descriptor.RemoveValueChanged(control, OnValueChanged);
            control.PreviewTextInput -= OnPreviewTextInput;
            control.PreviewKeyDown -= OnPreviewKeyDown;
            control.Unloaded -= OnUnloaded;
            control.PreviewTextInput += OnPreviewTextInput;
            control.PreviewKeyDown += OnPreviewKeyDown;
            control.Unloaded += OnUnloaded;
            descriptor.AddValueChanged(control, OnValueChanged);
        }

        /// <summary>
        /// Any text input marks the next value change as typed.
        /// </summary>
        private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            ((DependencyObject)sender).SetValue(TypingProperty, true);
        }

        private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            Control control = (Control)sender;
            switch (e.Key)
            {
                case Key.Return:
                    // Enter always commits the typed value.
                    control.SetValue(TypingProperty, false);
                    // Commits at once, whatever the typing flag says.
                    UpdateSource(control);
                    break;
                case Key.Back:
                case Key.Delete:
                    control.SetValue(TypingProperty, true);
                    break;
                // The arrows clear the flag, so the step they cause commits even right after
                // typing.
                case Key.Up:
                case Key.Down:
                    control.SetValue(TypingProperty, false);
                    break;
            }
        }

        private static void OnValueChanged(object sender, EventArgs e)
        {
            Control control = sender as Control;
            if (control == null)
            {
                return;
            }

            // The flag covers one value change only. It is cleared here so that the next change,
            // such as an arrow step, commits.
            if ((bool)control.GetValue(TypingProperty))
            {
                // Typed edit: do NOT push it. Pushing every keystroke would apply the value while
                // you are still typing; it applies once on Enter or focus loss.
                control.SetValue(TypingProperty, false);
                return;
            }

            UpdateSource(control);
        }

        private static void UpdateSource(Control control)
        {
            // Both updaters expose a static ValueProperty, each owned by its own concrete type
            // (IntegerUpDown / DoubleUpDown), so reach it by reflection and commit through whichever
            // binding the field carries.
            FieldInfo valueField = control.GetType().GetField("ValueProperty", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
            DependencyProperty valueProperty = valueField?.GetValue(null) as DependencyProperty;
            if (valueProperty == null)
            {
                return;
            }
            // With no binding on Value, there is nothing to commit, and the call does nothing.
            BindingExpression expression = control.GetBindingExpression(valueProperty);
            if (expression != null)
            {
                expression.UpdateSource();
            }
        }

        private static DependencyPropertyDescriptor ValueDescriptor(Control control)
        {
            FieldInfo valueField = control.GetType().GetField("ValueProperty", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
            DependencyProperty valueProperty = valueField?.GetValue(null) as DependencyProperty;
            return valueProperty == null ? null : DependencyPropertyDescriptor.FromProperty(valueProperty, control.GetType());
        }
    }
}
