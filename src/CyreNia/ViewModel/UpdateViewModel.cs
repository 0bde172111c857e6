using System;
using System.ComponentModel;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.CommandWpf;
using log4net;
using CyreNia.Services;
using CyreNia.Updates;

namespace CyreNia.ViewModel
{
    /// <summary>
    ///     The window that offers an update: what's new, and the install itself - one button that downloads,
    ///     checks, hands the installer over, and closes, and a Skip that goes back to sleep about this version.
    /// </summary>
    public class UpdateViewModel : INotifyPropertyChanged
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (UpdateViewModel));

        /// <summary>
        ///     One client, made the first time it's needed and shared by every update download.
        /// </summary>
        private static readonly Lazy<HttpClient> SharedClient = new Lazy<HttpClient>(MakeClient);

        private readonly UpdateService service;

        /// <summary>
        ///     The client the caller passed in, or the shared one.
        /// </summary>
        private readonly Func<HttpClient> client;

        private CancellationTokenSource cancel;
        private bool downloading;
        private double progress;
        private string error;

        public UpdateViewModel(UpdateService service, UpdateManifest manifest, Func<HttpClient> client = null)
        {
            this.service = service;
            Manifest = manifest;
            // The default reads SharedClient.Value only when a download starts, so the shared
            // client is never built if no download is made.
            this.client = client ?? (() => SharedClient.Value);

            InstallCommand = new RelayCommand(Install, CanInstall);
            CancelCommand = new RelayCommand(Cancel, CanCancel);
            SkipCommand = new RelayCommand(Skip, CanSkip);
            NotesCommand = new RelayCommand(OpenNotes, HasNotes);
        }

        private static HttpClient MakeClient()
        {
            return new HttpClient
            {
                Timeout = Timeout.InfiniteTimeSpan,
                DefaultRequestHeaders = {UserAgent = {new System.Net.Http.Headers.ProductInfoHeaderValue("Contours", UpdateChecker.RunningVersion.ToString())}}
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        ///     Asks for the window to close: true once the installer is downloaded and checked, false after
        ///     Skip.
        /// </summary>
        public event EventHandler<bool> CloseRequested;

        /// <summary>
        ///     What's on offer.
        /// </summary>
        public UpdateManifest Manifest { get; private set; }

        /// <summary>
        ///     Where the downloaded installer ended up - only set once <see cref="InstallAsync" /> has
        ///     finished the download.
        /// </summary>
        public string InstallerPath { get; private set; }

        public RelayCommand InstallCommand { get; private set; }

        public RelayCommand CancelCommand { get; private set; }

        public RelayCommand SkipCommand { get; private set; }

        public RelayCommand NotesCommand { get; private set; }

        public string Title
        {
            // A manifest without a version gives "Contours 3D " with a trailing space.
            get { return "Contours 3D " + (Manifest.Version == null ? "" : Manifest.Version.ToString()); }
        }

        /// <summary>
        ///     "You have 4.2. This one was released 14 August 2026. Download: 120 MB." - the release date
        ///     drops out of the sentence if the manifest doesn't give one.
        /// </summary>
        public string VersionsText
        {
            get
            {
                return "You have " + (service.Running == null ? "" : service.Running.ToString()) + "."
                    + (string.IsNullOrEmpty(Manifest.Released) ? "" : " This one was released " + Manifest.Released + ".")
                    + " Download: " + Manifest.SizeText + ".";
            }
        }
        public string Summary
        {
            get { return Manifest.Summary ?? ""; }
        }

        public bool HasSummary
        {
            get { return !string.IsNullOrWhiteSpace(Manifest.Summary); }
        }

        public bool IsDownloading
        {
            get { return downloading; }
        }

        public bool IsIdle
        {
            get { return !downloading; }
        }

        public bool HasNotesLink
        {
            get { return HasNotes(); }
        }

        /// <summary>
        ///     0-100, for the bar - filled in as <see cref="UpdateDownload" /> reports how much of the
        ///     installer has arrived.
        /// </summary>
        public double Progress
        {
            // Held as 0-1 and scaled here, so 0.25 shows as 25.
            get { return progress * 100d; }
        }

        public string ProgressText
        {
            get
            {
                // Installer.Size is treated as bytes. For example, 125829120 bytes at progress 0.5
                // reads "Downloading: 60.0 of 120.0 MB".
                double of = Manifest.Installer.Size / (1024d * 1024d);
                return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "Downloading: {0:0.0} of {1:0.0} MB", progress * of, of);
            }
        }

        public string Error
        {
            get { return error; }
        }

        public bool HasError
        {
            get { return !string.IsNullOrEmpty(error); }
        }

        /// <summary>
        ///     "Try again" once there's an error to clear - the button works either way, InstallAsync
        ///     starts clean.
        /// </summary>
        public string InstallText
        {
            get { return HasError ? "Try again" : "Download and install"; }
        }

        /// <summary>
        ///     What the user is signing up to, said once rather than chased through three dialogs - Contours
        ///     closes, work done but unsaved gets asked about first, and Windows itself asks for
        ///     permission.
        /// </summary>
        public string InstallNote
        {
            get { return "Contours closes, asking first about anything unsaved, and Windows asks for administrator rights. Contours opens again once the update is in, with the project that was open."; }
        }

        private bool CanInstall()
        {
            return !downloading;
        }

        private bool CanCancel()
        {
            return downloading;
        }

        private bool CanSkip()
        {
            return !downloading;
        }

        private bool HasNotes()
        {
            return !string.IsNullOrEmpty(Manifest.Notes);
        }

        /// <summary>
        ///     async void - RelayCommand's Action can't await.
        /// </summary>
        private async void Install()
        {
            await InstallAsync();
        }

        /// <summary>
        ///     Downloads and verifies, then asks for the window to close. Returns whether it got that far;
        ///     a failed download leaves its reason on this window for the user to read and try again.
        /// </summary>
        public async Task<bool> InstallAsync()
        {
            // InstallAsync is public, so this guard stops a second concurrent download even when
            // CanInstall isn't consulted.
            if (downloading)
            {
                return false;
            }

            // Clearing the error first puts InstallText back to "Download and install" while the
            // attempt runs.
            SetError(null);
            downloading = true;
            progress = 0;
            // Each attempt gets its own token source, so cancelling one attempt can't affect the
            // next.
            cancel = new CancellationTokenSource();
            Raise("IsDownloading", "IsIdle", "Progress", "ProgressText");
            RaiseCommands();

            bool ready = false;

            try
            {
                // Progress<T> posts to the context it was created on, so the bar updates on the UI
                // thread. Clamping keeps the value in 0-1, so the bar and text never pass 100%.
                Progress<double> report = new Progress<double>(p =>
                {
                    progress = Math.Max(0, Math.Min(1, p));
                    Raise("Progress", "ProgressText");
                });

                // The factory is called once per attempt, so a caller-supplied client is fetched
                // fresh for each download.
                InstallerPath = await UpdateDownload.GetAsync(client(), Manifest, service.Folder, report, cancel.Token);

                Log.InfoFormat("Updates: {0} downloaded and checked: {1}", Manifest.Version, InstallerPath);
                ready = true;
            }
            catch (OperationCanceledException)
            {
                Log.Info("Updates: the download was cancelled");
            }
            catch (UpdateHttpException e)
            {
                Log.Warn("Updates: the download failed: " + e.Message);
                SetError("The update couldn't be downloaded: " + e.Message + ".");
            }
            finally
            {
                // This runs on every outcome, so the buttons come back even if an exception
                // escapes. Nulling cancel makes a later Cancel a no-op.
                downloading = false;
                cancel.Dispose();
                cancel = null;
                Raise("IsDownloading", "IsIdle");
                RaiseCommands();
            }

            // CloseRequested is raised only after the state is idle again. The handler is copied
            // first so it can't become null between the check and the call.
            EventHandler<bool> handler = CloseRequested;
            if (ready && handler != null)
            {
                handler(this, true);
            }

            return ready;
        }

        /// <summary>
        ///     Cancels the download in progress, if there is one.
        /// </summary>
        public void Cancel()
        {
            if (cancel != null)
            {
                cancel.Cancel();
            }
        }

        private void Skip()
        {
            // The skip is recorded before the window is asked to close with false.
            service.Skip();
            EventHandler<bool> handler = CloseRequested;
            if (handler != null)
            {
                handler(this, false);
            }
        }

        private void OpenNotes()
        {
            Uri notes;
            // Only absolute http or https links are handed to the shell, so a manifest value can't
            // start a local file or another scheme.
            if (!Uri.TryCreate(Manifest.Notes, UriKind.Absolute, out notes)
                || (notes.Scheme != Uri.UriSchemeHttp && notes.Scheme != Uri.UriSchemeHttps))
            {
                Log.Warn("Updates: the release notes link isn't a web address");
                return;
            }

            try
            {
                // UseShellExecute must be true for a URL to open in the default browser, because
                // it defaults to false on .NET Core.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Manifest.Notes) { UseShellExecute = true });
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException)
            {
                Log.Warn("Updates: couldn't open the release notes", e);
            }
        }

        private void SetError(string text)
        {
            error = text;
            Raise("Error", "HasError", "InstallText");
        }

        private void RaiseCommands()
        {
            InstallCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            SkipCommand.RaiseCanExecuteChanged();
        }
        
        private void Raise(params string[] names)
        {
            // Copied once, so a listener removed partway through the loop can't null the handler.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler == null)
            {
                return;
            }

            foreach (string name in names)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
