using CyreNia.ViewModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CyreNia.View
{
  public partial class ModelAiCard : UserControl
  {
    public ModelAiCard()
    {
      InitializeComponent();
    }

    // Tunnelled onto the card so drops land wherever they are released. The handler
    // is ours, so the box list can't claim the event first.
    private void Card_PreviewDragOver(object sender, DragEventArgs e)
    {
      // Paths stays null if the drop carries no file list or the data is not a string array.
      string[] Paths = e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
      // One model file among the paths is enough to offer Copy.
      e.Effects = Paths != null && Paths.Any(ModelAiViewModel.IsModelFile) ? DragDropEffects.Copy : DragDropEffects.None;
      e.Handled = true;
    }

      private void Card_PreviewDrop(object sender, DragEventArgs e)
    {
      string[] Paths = e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
      // The drop is marked handled even when refused, so nothing beneath the card acts on it.
      if (Paths == null || DataContext is not ModelAiViewModel Vm) { e.Handled = true; return; }

      // The files are added once the drop itself has finished.
      e.Handled = true;
      Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Vm.AddFiles(Paths)));
    }
    }
}
