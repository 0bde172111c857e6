using System;
using System.IO;
using System.Windows;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using CyreNia.ViewModel;
using CyreNia.Skins;
using CyreNia.View;

namespace CyreNia
{
    /// <summary>
    /// The program's start: the log first, then the splash, the theme's resources and the main window; at exit, the
    /// work that must not be cut off.
    /// </summary>
    public partial class App : Application
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(App));

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            ConfigureLog();
            Log.Info("Contours starting");
            StartupSplash.Show(SplashLook.FromSettings());

            // The Material Design stand-in has no defaults dictionary to merge: its controls make their own look.
            // The theme's two dictionaries stand directly in the merged ones, where ThemeSwitch swaps them.
            Resources.MergedDictionaries.Add(new AppMaterialTheme());
            Resources.MergedDictionaries.Add(new AppPalette());

            // The locator registers every service and page; the window reads its view model from it at once.
            Resources["Locator"] = new ViewModelLocator();
            MainWindow = new ApplicationWindow();
            MainWindow.Show();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            ExitWork.Finish(ExitWork.Limit);
            Log.Info("Contours closed");
        }

        /// <summary>A rolling log file under the user's local application data.</summary>
        private static void ConfigureLog()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Contours");
            Directory.CreateDirectory(folder);
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            layout.ActivateOptions();
            var file = new RollingFileAppender
            {
                File = Path.Combine(folder, "Contours.log"),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 3,
                MaximumFileSize = "5MB",
                Layout = layout
            };
            file.ActivateOptions();
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(App).Assembly), file);
        }
    }
}
