using System.Windows.Controls;

namespace CyreNia.View
{
/// <summary>
/// Interaction logic for AxesView.xaml
/// </summary>
public partial class AxesView : UserControl
{
  public AxesView()
  {
  InitializeComponent();
  }

  }
}
