using System.Windows.Controls;

namespace CyreNia.View.Generate
{
    public partial class AiModelChip : UserControl
    {
        /// <summary>
        /// Expects an AiModelChooser as DataContext. With any other context, closing the list does
        /// nothing.
        /// </summary>
        public AiModelChip()
        {
            InitializeComponent();
        }

        // The choice is kept for the window once the chip's list closes.
        private void Popup_Closed(object sender, System.EventArgs e)
        {
            (DataContext as ViewModel.Generate.AiModelChooser)?.Keep();
        }
    }
}
