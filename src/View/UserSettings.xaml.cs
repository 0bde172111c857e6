using System.ComponentModel;
using System.Windows;
using CyreNia.Generate;
using CyreNia.Localization;
using CyreNia.Properties;
using log4net;

namespace CyreNia.View
{
    /// <summary>
    /// The options: the settings only the user sets, bound to the settings themselves. Save keeps them, with an AI key
    /// newly typed; closing any other way puts back what was kept.
    /// </summary>
    public partial class UserSettings : Window
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UserSettings));

        public UserSettings()
        {
            InitializeComponent();
            ApiKeyNote.Text = ApiKeyStore.HasKey ? UIStrings.OptionsAiKeyKept : UIStrings.OptionsAiKeyNone;
        }

        private void Save_OnClick(object sender, RoutedEventArgs e)
        {
            if (ApiKeyBox.Password.Trim().Length > 0)
            {
                ApiKeyStore.Store(ApiKeyBox.Password);
            }
            Settings.Default.Save();
            Log.Info("Options: saved");
            DialogResult = true;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (DialogResult != true)
            {
                Settings.Default.Reload();
            }
        }
    }
}
