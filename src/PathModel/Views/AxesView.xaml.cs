using System.Windows.Controls;
using CyreNia.Behaviour;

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
  // Attached after InitializeComponent, because AxesGrid exists only after that call.
  new AxesGridDragAndDropBehaviour().Attach(AxesGrid);
  }

  }
}
