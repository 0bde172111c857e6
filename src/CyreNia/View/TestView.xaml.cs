// CyreNia/View/TestView.xaml.cs
using System.ComponentModel;
using System.Windows.Controls;
using CommonServiceLocator;
using CyreNia.ViewModel;

namespace CyreNia.View
{
    public partial class TestView : UserControl
    {
        public TestView()
        {
            InitializeComponent();
            // Only at run time is the view model fetched from the service locator; in the designer
            // the DataContext stays unset, so no services are resolved.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                DataContext = ServiceLocator.Current.GetInstance<TestViewModel>();
            }
        }
    }
}
