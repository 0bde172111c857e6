/*
 * Asks whether to save changes. Save and Don't Save set Result and close with DialogResult true.
 * Any other way of closing leaves DialogResult unset and Result at the enum's default value.
 */
using System.Windows;
using CyreNia.Services;

namespace CyreNia.View.Dialogs
{
    public partial class SaveChangesDialog : Window
    {
        public SaveChangesDialog(string message)
        {
            InitializeComponent();
            MessageText.Text = message;
        }

        public SaveChangesResult Result { get; private set; }

        private void Save_OnClick(object sender, RoutedEventArgs e)
        {
            Result = SaveChangesResult.Save;
            DialogResult = true;
        }

        private void DontSave_OnClick(object sender, RoutedEventArgs e)
        {
            Result = SaveChangesResult.DontSave;
            DialogResult = true;
        }
    }
}
