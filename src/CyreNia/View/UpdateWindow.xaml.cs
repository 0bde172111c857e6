// CyreNia/View/UpdateWindow.xaml.cs
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CyreNia.ViewModel;

namespace CyreNia.View
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateViewModel viewModel;
        public UpdateWindow(UpdateViewModel viewModel)
        {
            // DataContext is set before InitializeComponent so the XAML bindings find the view
            // model as soon as they are created.
            this.viewModel = viewModel;
            DataContext = viewModel;
            InitializeComponent();
            viewModel.CloseRequested += ViewModel_CloseRequested;
            Closing += UpdateWindow_Closing;
            Closed += UpdateWindow_Closed;
        }
        /// <summary>
        /// Setting DialogResult closes the dialog and hands the view model's flag back as the
        /// ShowDialog result.
        /// </summary>
        private void ViewModel_CloseRequested(object sender, bool ready) => DialogResult = ready;
        private void Later_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;
        private void UpdateWindow_Closing(object sender, CancelEventArgs e)
        {
            // Any way of closing, including Later and the title bar, cancels a download still
            // running.
            if (viewModel.IsDownloading) viewModel.Cancel();
        }
        private void UpdateWindow_Closed(object sender, System.EventArgs e)
        {
            // Dropping the handler stops a longer-lived view model from keeping this closed window
            // alive.
            viewModel.CloseRequested -= ViewModel_CloseRequested;
            Closing -= UpdateWindow_Closing;
            Closed -= UpdateWindow_Closed;
        }
    }
}
