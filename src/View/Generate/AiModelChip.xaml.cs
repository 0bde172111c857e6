using System.Windows.Controls;

namespace CyreNia.View.Generate
{
    public partial class AiModelChip : UserControl
    {
        public AiModelChip()
        {
            InitializeComponent();
        }
    }
}
