/*
 * Hosts the generate view model's transcript and draft box, and keeps the transcript scrolled to
 * the bottom whenever entries change. Files from the open-file dialog or from a drag-and-drop both
 * go to the view model's AddFiles, and drops are accepted only while it is idle. Closing while
 * busy cancels the running work and keeps the window open. A later close, once idle, removes the
 * collection handler the constructor attached.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CyreNia.Localization;
using Microsoft.Win32;
using CyreNia.Generate;
using CyreNia.ViewModel.Generate;

namespace CyreNia.View.Generate
{
    public partial class GenerateWindow : Window
    {
        private readonly GenerateViewModel viewModel;

        public GenerateWindow(GenerateViewModel viewModel)
        {
            InitializeComponent();
            this.viewModel = viewModel;
            DataContext = viewModel;
            Title = viewModel.Title;

            viewModel.Entries.CollectionChanged += Entries_CollectionChanged;
            Loaded += GenerateWindow_Loaded;
            Closing += GenerateWindow_Closing;
        }

        private void GenerateWindow_Loaded(object sender, RoutedEventArgs e)
        {
            DraftBox.Focus();
            ScrollToEnd();
        }

        private void Entries_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ScrollToEnd();
        }

        private void ScrollToEnd()
        {
            // Scrolling is queued at Loaded priority so it runs after layout has measured newly
            // added entries; scrolling at once could stop short of the last item.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(() => TranscriptScroll.ScrollToEnd()));
        }

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            // For example, extensions ".txt" and ".pdf" give "*.txt;*.pdf", and the filter becomes
            // "label (*.txt;*.pdf)|*.txt;*.pdf".
            string patterns = string.Join(";",
                Attachments.Extensions.Select(x => "*" + x));
            OpenFileDialog dialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = UIStrings.GenerateFilesFilter + " (" + patterns + ")|" + patterns
            };
            if (dialog.ShowDialog(this) != true)
                return;
            viewModel.AddFiles(dialog.FileNames);
        }

        private void Window_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;
            e.Effects = viewModel.IsIdle ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Window_PreviewDrop(object sender, DragEventArgs e)
        {
            if (!(e.Data.GetData(DataFormats.FileDrop) is string[] paths))
                return;
            e.Handled = true;
            // Files are added at Background priority so the drop handler returns to the drag
            // source before the files are processed.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => viewModel.AddFiles(paths)));
        }

        private void GenerateWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (viewModel.IsBusy)
            {
                viewModel.Cancel();
                e.Cancel = true;
                return;
            }
            viewModel.Entries.CollectionChanged -= Entries_CollectionChanged;
        }
    }
}
