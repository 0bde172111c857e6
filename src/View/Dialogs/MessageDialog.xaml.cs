/*
 * Builds a modal message box whose text, button labels, optional "don't ask" checkbox and icon are
 * all set once in the constructor. After the window closes, the caller reads the user's choice
 * from the read-only properties. Clicking Confirm sets Confirmed and DontAskAgain and closes the
 * window with DialogResult true. Confirmed is only ever set there, so any other way of closing
 * leaves it false. An optional speed slider appears only if ShowSpeed is called, and SpeedPercent
 * follows the slider's rounded value.
 */
using System;
using CyreNia.Services;
using System.Windows;
using System.Windows.Controls;

namespace CyreNia.View.Dialogs
{
    public partial class MessageDialog : Window
    {
        public MessageDialog(string message, MessageKind kind, string confirmText,
            string cancelText, string dontAskText = null)
        {
            InitializeComponent();
            MessageText.Text = message;
            ConfirmButton.Content = confirmText;

            if (!string.IsNullOrEmpty(dontAskText))
            {
                DontAskCheckBox.Content = dontAskText;
                DontAskCheckBox.Visibility = Visibility.Visible;
            }

            // With no cancel text, the confirm button answers both Enter and Escape, so a
            // single-button dialog can still be dismissed from the keyboard.
            if (string.IsNullOrEmpty(cancelText))
            {
                CancelButton.Visibility = Visibility.Collapsed;
                ConfirmButton.IsDefault = true;
                ConfirmButton.IsCancel = true;
            }
            else
            {
                CancelButton.Content = cancelText;
            }

            switch (kind)
            {
                case MessageKind.Warning:
                    KindIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Alert;
                    KindIcon.SetResourceReference(Control.ForegroundProperty,
                        "MaterialDesign.Brush.Primary");
                    break;
                case MessageKind.Error:
                    KindIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.AlertCircle;
                    KindIcon.SetResourceReference(Control.ForegroundProperty, "ErrorBrush");
                    break;
                default:
                    KindIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.InformationCircle;
                    KindIcon.SetResourceReference(Control.ForegroundProperty,
                        "MaterialDesign.Brush.Foreground");
                    break;
            }
        }

        public bool Confirmed { get; private set; }

        public bool DontAskAgain { get; private set; }

        public int SpeedPercent { get; private set; }

        public void ShowSpeed(int percent)
        {
            SpeedPanel.Visibility = Visibility.Visible;
            // The value is clamped to 1–100, so 0 becomes 1 and 250 becomes 100. SpeedChanged is
            // called directly because setting the slider to the value it already holds raises no
            // ValueChanged event.
            SpeedSlider.Value = Math.Max(1, Math.Min(100, percent));
            SpeedChanged();
        }

        private void SpeedSlider_ValueChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            SpeedChanged();
        }

        private void SpeedChanged()
        {
            // This guards against calls that arrive before the named elements are assigned, such
            // as a ValueChanged raised while the markup is still loading.
            if (SpeedText == null || SpeedSlider == null)
                return;
            // For example, 42.6 rounds to 43 and shows "43%". Math.Round rounds halves to even, so
            // 42.5 gives 42.
            SpeedPercent = (int)Math.Round(SpeedSlider.Value);
            SpeedText.Text = SpeedPercent + "%";
        }

        private void Confirm_OnClick(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            // IsChecked is nullable, so only an explicit true counts; unchecked and indeterminate
            // both give false.
            DontAskAgain = DontAskCheckBox.IsChecked == true;
            // On a window shown with ShowDialog, setting DialogResult also closes the window.
            DialogResult = true;
        }
    }
}
