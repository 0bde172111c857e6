/*
 * Shows a progress message with an optional cancel button. It does not cancel anything itself; it
 * only raises CancelRequested for its owner to act on.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CyreNia.View.Dialogs
{
    public partial class ProgressDialog : UserControl
    {
        public ProgressDialog()
        {
            InitializeComponent();
        }

        public string Message
        {
            get => MessageText.Text;
            set => MessageText.Text = value;
        }

        public bool CanCancel
        {
            // CanCancel is read back from the button's visibility, so it always matches what the
            // user sees.
            get => CancelButton.Visibility == Visibility.Visible;
            set => CancelButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        public event EventHandler CancelRequested;

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
