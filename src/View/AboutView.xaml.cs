/*
 * Shows the running assembly's version after a localized label, once the window's components are
 * built.
 */
using System.Windows;
using CyreNia.Localization;

namespace CyreNia.View
{
    /// <summary>Which Contours this is.</summary>
    public partial class AboutView : Window
    {
        public AboutView()
        {
            InitializeComponent();
            VersionText.Text = UIStrings.AboutDialogVersion + " " + typeof(AboutView).Assembly.GetName().Version;
        }
    }
}
