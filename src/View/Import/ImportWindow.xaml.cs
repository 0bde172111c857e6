using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using log4net;
using CyreNia.ViewModel.Import;

namespace CyreNia.View.Import
{
    /// <summary>
    /// The import window: the files and how they are read, their times, the columns' axes, where the
    /// import goes, and a preview of what it makes. Files dropped on it are added; it closes when the
    /// import is done, and closing it cancels whatever is still running.
    /// </summary>
    public partial class ImportWindow : Window
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ImportWindow));

        private readonly ImportViewModel viewModel;

        public ImportWindow(ImportViewModel viewModel)
        {
            InitializeComponent();
            this.viewModel = viewModel;
            DataContext = viewModel;

            viewModel.CloseRequested += ViewModel_CloseRequested;
            Closing += ImportWindow_Closing;
            Closed += ImportWindow_Closed;
        }

        private void ViewModel_CloseRequested(object sender, bool imported)
        {
            DialogResult = imported;
        }

        private void Window_PreviewDragOver(object sender, DragEventArgs e)
        {
            IList<string> files;
            e.Effects = Readable(e.Data, out files) && viewModel.AddFilesCommand.CanExecute(null)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void Window_PreviewDrop(object sender, DragEventArgs e)
        {
            IList<string> files;
            e.Handled = true;
            if (!Readable(e.Data, out files) || !viewModel.AddFilesCommand.CanExecute(null))
            {
                return;
            }
            Log.InfoFormat("Import: {0} file(s) dropped on the window", files.Count);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => viewModel.AddPaths(files)));
        }

        /// <summary>The dropped files the import reads; false when there are none.</summary>
        private static bool Readable(IDataObject data, out IList<string> files)
        {
            files = new string[0];
            if (data == null || !data.GetDataPresent(DataFormats.FileDrop))
            {
                return false;
            }
            return FileDropRule.Classify(data.GetData(DataFormats.FileDrop) as string[], null, out files) == FileDropKind.Import;
        }

        private void ImportWindow_Closing(object sender, CancelEventArgs e)
        {
            viewModel.Closing();
        }

        private void ImportWindow_Closed(object sender, EventArgs e)
        {
            viewModel.CloseRequested -= ViewModel_CloseRequested;
            Closing -= ImportWindow_Closing;
            Closed -= ImportWindow_Closed;
        }
    }
}
