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
  }
}
