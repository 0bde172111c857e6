/*
 * A borderless, topmost splash window built in code: a grid holding a version line at the top and
 * a status line at the bottom, coloured from the look when one is given. The status text can be
 * set as work goes on, and HandForegroundTo asks Windows to bring another window to the front and
 * reports the outcome in words.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace CyreNia.View
{
    /// <summary>
    /// The splash shown while Contours starts, in its plainest form: the page in the theme's colours
    /// with the version and what is being done.
    /// </summary>
    public sealed class SplashWindow : Window, ISplashView
    {
        private readonly TextBlock statusText;

        public SplashWindow(SplashLook look)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            Width = SplashLook.Width;
            Height = SplashLook.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var version = new TextBlock { Margin = new Thickness(24), FontSize = 14 };
            statusText = new TextBlock { Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Bottom };
            // With no look, the window keeps its default colours, shows no version and stays
            // centred on the screen.
            if (look != null)
            {
                Background = look.Page;
                version.Text = look.Version;
                version.Foreground = look.Text;
                statusText.Foreground = look.SecondaryText;
                if (look.Centre.HasValue)
                {
                    // A given centre replaces screen centring by placing the window's middle on
                    // it; for example, a centre X of 800 and a width of 400 give a Left of 600.
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = look.Centre.Value.X - Width / 2;
                    Top = look.Centre.Value.Y - Height / 2;
                }
            }
            var page = new Grid();
            page.Children.Add(version);
            page.Children.Add(statusText);
            Content = page;
        }

        public string Status
        {
            get { return statusText.Text; }
            // A null status shows as empty text.
            set { statusText.Text = value ?? string.Empty; }
        }

        /// <summary>Brings the main window to the front as the splash goes; what happened, in words.</summary>
        public string HandForegroundTo(IntPtr window)
        {
            return SetForegroundWindow(window)
                ? "handed the foreground to the main window"
                : "the main window did not take the foreground";
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr window);
    }
}
