using System.Windows;
using System.Windows.Controls;

namespace CyreNia.View
{
/// <summary>
/// Interaction logic for RecordingView.xaml
/// </summary>
public partial class RecordingView : UserControl
{
  public RecordingView()
  {
  InitializeComponent();
  }

  // The record page takes a new control type once it is chosen.
  private void ControlType_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
  // Ignored unless the DataContext is a RecordViewModel, for example while it is still unset.
  var record = DataContext as ViewModel.RecordViewModel;
  if (record != null)
  record.ControlTypeChangedCommand.Execute(null);
  }
  }
}
