using System;
using System.ComponentModel;
using System.Windows;
using CyreNia.ViewModel;

namespace CyreNia.View
{
    /// <summary>
    /// The Load motors window: what loading will put in each motor, then how it went. It closes when its
    /// view model asks, and closing it while it loads stops the load instead.
    /// </summary>
    public partial class MotorLoadView : Window
    {
        private readonly MotorLoadViewModel viewModel;

        public MotorLoadView(MotorLoadViewModel viewModel)
        {
            this.viewModel = viewModel;
            DataContext = viewModel;
            InitializeComponent();
            viewModel.CloseRequested += ViewModel_CloseRequested;
            Closing += MotorLoadView_Closing;
            Closed += MotorLoadView_Closed;
        }

        private void ViewModel_CloseRequested(object sender, EventArgs e)
        {
            Close();
        }

        private void MotorLoadView_Closing(object sender, CancelEventArgs e)
        {
            if (!viewModel.MayClose())
            {
                e.Cancel = true;
            }
        }

        private void MotorLoadView_Closed(object sender, EventArgs e)
        {
            viewModel.CloseRequested -= ViewModel_CloseRequested;
            Closing -= MotorLoadView_Closing;
            Closed -= MotorLoadView_Closed;
        }
    }
}
