using System;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using CyreNia.Localization;
using CyreNia.Updates;

namespace CyreNia.Services
{
    /// <summary>Where the version checks and the installing of new versions go;
    /// tests put in a signing key with a known private part and tell the folder.</summary>
    public class UpdateService : INotifyPropertyChanged
    {
        /// <summary>How old a check has to be before asking again when starting
        /// up. The help's "Check for updates" always asks.</summary>
        public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(20);

        private static readonly ILog Log = LogManager.GetLogger(typeof(UpdateService));

        /// <summary>The name on those pages and in the messages about updates.</summary>
        public const string ProductName = "Contours 3D";

        /// <summary>The signing key a manifest is checked against.</summary>
        private const string DefaultPublicKeyXml = "<RSAKeyValue><Modulus>s3CTMcGVUPCxF5OvJLCfk39/MCf+mhbcXvaZC2btLFRjoYu3vEok7uAAAtfTzyvGgyD/5zUaIjAdrJeNDGsKw54KxRLJg9Gvwq2dUihcV96TKO20mFUAZQApad5xf4+6rncpBDyxscVPX4M4Ts0eDSkL5DQOH/n6PAvhHJgZ4cRLaLnH2hKRW5YacjUT6QyspR0FNLn5tsti1na/STZgft6WlzpnG6UPM5/4vwBiWqwqmEkv4ay9Ni+3yOfQ49SWS3cY4401GJlQ9Z9p1JvbbeyOJly6BsSVCSDawU9gcFNz6hEC5QCzOedfSZZ1CxUQjxuBeq+9QW+LUiUWSAJlxuxk0O6Q5x8xEJzSQypQp6O8imtNThrYsv1zdqsQqJ8IMdFIB7XtkVkYlNNOrXDO70IA7IW0H1qXFaXa3xYDA0y0q8TMUpjXQsPC0aIXezdw8fbPkyythgH2HS3NJRIAlesBpVyPPcGzOiu/G/3N8OSbiL52Cj6lJjVVMjJwDGf5</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private readonly IUpdateSettings settings;
        private readonly IDialogService dialogService;
        private readonly Func<UpdateChecker> makeChecker;
        private readonly Func<DateTime> utcNow;
        private readonly string publicKeyXml;

        private UpdateChecker checker;

        private UpdateState state;
        private UpdateManifest manifest;
        private string problem;

        /// <summary>Starts the service with the settings file, the installed
        /// updater folder, the system clock and the version of Contours read from
        /// the registry (<see cref="UpdateChecker.RunningVersion"/>).</summary>
        public UpdateService(IDialogService dialogService)
            : this(new UpdateSettings(null), dialogService, null, null, null, null, null)
        { }

        /// <param name="makeChecker">Builds the checker when it is needed, so a
        /// test of *whether* a check is needed does not need a network one either.</param>
        /// <param name="folder">Where the updates are downloaded; the installed
        /// updater folder when left out, a test folder in the tests.</param>
        /// <param name="utcNow">The clock; replaceable for the same reason.</param>
        /// <param name="running">The version of Contours this is, in place of
        /// the one in the registry.</param>
        /// <param name="publicKeyXml">The signing key a kept manifest is checked
        /// against; the built-in one when left out, a test key in the tests.</param>
        public UpdateService(IUpdateSettings settings, IDialogService dialogService,
                             Func<UpdateChecker> makeChecker, string folder, Func<DateTime> utcNow,
                             Version running, string publicKeyXml)
        {
            this.settings = settings;
            this.dialogService = dialogService;
            this.makeChecker = makeChecker ?? (() => new UpdateChecker(null, DefaultPublicKeyXml, null));
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
            this.publicKeyXml = publicKeyXml ?? DefaultPublicKeyXml;
            Folder = folder ?? UpdateDownload.Folder;
            Running = running ?? UpdateChecker.RunningVersion;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Where the updates are downloaded.</summary>
        public string Folder { get; private set; }

        /// <summary>The version of Contours this is, from the registry the
        /// installer wrote. Null when it could not be read.</summary>
        public Version Running { get; private set; }

        public UpdateState State
        {
            get { return state; }
            // Raises only on an actual change. Paths that change manifest or problem without
            // changing State call RaiseAll themselves, for example Failed to Failed with a new
            // problem.
            private set { if (state != value) { state = value; RaiseAll(); } }
        }

        /// <summary>The newest release the publisher has published; null until a
        /// check has worked.</summary>
        public UpdateManifest Manifest => manifest;

        public string Problem => problem;
        public bool IsChecking => state == UpdateState.Checking;

        /// <summary>The check found a version to offer, and it is one not
        /// skipped; drives things that are about getting an update taken rather
        /// than shown, like the help-dialog icon.</summary>
        public bool HasUpdate => state == UpdateState.Available && manifest != null && !IsSkipped(manifest);

        /// <summary>The check found a newer version at all, skipped or not; drives
        /// Options, where skipping it is what the button is for.</summary>
        public bool IsAvailable => state == UpdateState.Available && manifest != null;

        /// <summary>What version this is, for the help dialog. A null version
        /// gives an empty run.</summary>
        public string RunningText => "This is " + ProductName + " " + Running + ".";

        /// <summary>The newest known version, once a manifest has been read.</summary>
        public string UpdateText => manifest != null ? ProductName + " " + manifest.Version + " is available" : "";

        /// <summary>The status line: what was found and whether there is
        /// something to do about it.</summary>
        public string StatusText
        {
            get
            {
                switch (state)
                {
                    case UpdateState.Checking:
                        return "Checking for updates…";
                    case UpdateState.UpToDate:
                        return ProductName + " is up to date" + CheckedText + ".";
                    // Every path in this class sets Available right after assigning a manifest or
                    // checking that one is there.
                    case UpdateState.Available:
                        return ProductName + " " + manifest.Version + " is available"
                               + (string.IsNullOrEmpty(manifest.Released) ? "" : ", released " + manifest.Released)
                               + "." + (IsSkipped(manifest) ? " You chose to skip it." : "");
                    case UpdateState.Failed:
                        return "Couldn't check for updates: " + problem + ".";
                    default:
                        return settings.LastCheckUtc.HasValue ? "Last checked" + CheckedText + "." : "Not checked yet.";
                }
            }
        }

        private string CheckedText
        {
            get
            {
                var last = settings.LastCheckUtc;
                if (!last.HasValue) return "";
                var local = last.Value.ToLocalTime();
                // A check made today shows only the time; older ones show the date. Both are
                // compared as local dates and formatted in the user's culture.
                return local.Date == utcNow().ToLocalTime().Date
                    ? " (checked today at " + local.ToString("t", System.Globalization.CultureInfo.CurrentCulture) + ")"
                    : " (checked " + local.ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture) + ")";
            }
        }

        /// <summary>
        /// Ordinal comparison of the version text, so text that differs at all, such as "2.1"
        /// against "2.1.0", counts as a different version.
        /// </summary>
        private bool IsSkipped(UpdateManifest m) => string.Equals(settings.Skipped, m.VersionText, StringComparison.Ordinal);

        /// <summary>Called at start-up; the help dialog's check goes through
        /// <see cref="CheckNowAsync"/>.</summary>
        public async Task CheckAtStartAsync()
        {
            if (!settings.CheckAtStart)
            {
                Log.Info("Updates: not checked at start-up (switched off in Options)");
                return;
            }
            // Loaded first so that both the recent-check path and a failed check have the last
            // verified manifest to offer.
            LoadKept();
            var last = settings.LastCheckUtc;
            // A last check in the future, as after the clock has been set back, does not count as
            // recent, so it asks again. With 20 hours: checked at 09:00, a start at 21:00 waits,
            // and a start at 06:00 the next morning (21 hours later) asks.
            if (last.HasValue && utcNow() - last.Value < CheckEvery && utcNow() >= last.Value)
            {
                // Checked recently enough: read what was kept rather than
                // calling out again, and announce it if that was not done yet.
                Log.InfoFormat("Updates: last checked {0:u}, so not again until a day has passed{1}",
                               last.Value, manifest != null ? "; the newest known is " + manifest.Version : "");
                Announce();
                return;
            }
            await CheckAsync(atStart: true);
        }

        /// <summary>The "Check for updates" in the help dialog.</summary>
        public Task CheckNowAsync() => CheckAsync(atStart: false);

        private async Task CheckAsync(bool atStart)
        {
            // A call while a check is running returns at once and does not wait for it.
            if (IsChecking) return;
            State = UpdateState.Checking;
            UpdateCheckResult result;
            try
            {
                // Built on the first check and reused after that.
                if (checker == null) checker = makeChecker();
                result = await checker.CheckAsync(Running, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Whatever else went wrong is shown as a failed check all the same.
                Log.Warn("Updates: the check failed", ex);
                result = UpdateCheckResult.Failed(ex.Message);
            }
            // A failed check leaves LastCheckUtc alone, so the next start-up asks again.
            if (result.Kind == UpdateCheckKind.Failed)
            {
                problem = result.Problem;
                Log.InfoFormat("Updates: couldn't check ({0})", problem);
                // A check that failed over something already known offers
                // that, rather than saying that it failed.
                State = atStart && manifest != null && manifest.Version > Running
                    ? UpdateState.Available : UpdateState.Failed;
                // Called even when State stays Failed, so that a new problem still shows.
                RaiseAll();
                if (atStart) Announce();
                return;
            }
            problem = null;
            manifest = result.Manifest;
            // The time is saved before the manifest is kept. If keeping fails, a start-up within
            // CheckEvery still skips the network but only has the previously kept manifest, if
            // any.
            settings.LastCheckUtc = utcNow();
            settings.Save();
            Keep(result);
            Log.InfoFormat("Updates: the newest release is {0}, this is {1} ({2})",
                           manifest.Version, Running, checker.ManifestUrl);
            State = result.Kind == UpdateCheckKind.Available ? UpdateState.Available : UpdateState.UpToDate;
            RaiseAll();
            if (atStart) Announce();
        }

        /// <summary>Once per version found, at start-up: tells about an update
        /// that has not been skipped and was not announced before.</summary>
        private void Announce()
        {
            // Announced is saved before notifying, so each version is announced at most once
            // across runs. Skipped versions never are, because HasUpdate excludes them.
            if (!HasUpdate || string.Equals(settings.Announced, manifest.VersionText, StringComparison.Ordinal)) return;
            settings.Announced = manifest.VersionText;
            settings.Save();
            dialogService?.Notify(ProductName + " " + manifest.Version + " is available: the download icon at the top right installs it.");
        }

        public void Skip()
        {
            if (manifest == null) return;
            settings.Skipped = manifest.VersionText;
            settings.Save();
            Log.InfoFormat("Updates: {0} skipped", manifest.Version);
            // Raised so that HasUpdate and StatusText reflect the skip; State itself does not
            // change.
            RaiseAll();
        }

        // The last manifest checked and its signature, kept for the start-up
        // check that does not ask again.
        private string KeptManifest => Path.Combine(Folder, "latest.json");
        private string KeptSignature => Path.Combine(Folder, "latest.json.sig");

        private void Keep(UpdateCheckResult result)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // The signature is kept beside the manifest so LoadKept can verify it against
                // publicKeyXml before using it.
                File.WriteAllBytes(KeptManifest, result.ManifestBytes);
                File.WriteAllText(KeptSignature, result.Signature ?? "");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Checking still told you about it; keeping is only so a check
                // before the next day could be answered without the network.
                Log.Warn("Updates: couldn't keep the manifest", ex);
            }
        }

        private void LoadKept()
        {
            try
            {
                // Both files must be present; either one alone is ignored.
                if (!File.Exists(KeptManifest) || !File.Exists(KeptSignature)) return;
                var result = UpdateChecker.Read(File.ReadAllBytes(KeptManifest), File.ReadAllText(KeptSignature),
                                                Running, publicKeyXml);
                // A kept manifest that does not read as valid leaves State and manifest as they
                // were. Only I/O and access errors are caught here; anything else from Read
                // reaches the caller.
                if (result.Kind == UpdateCheckKind.Failed) return;
                manifest = result.Manifest;
                State = result.Kind == UpdateCheckKind.Available ? UpdateState.Available : UpdateState.UpToDate;
                RaiseAll();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warn("Updates: couldn't read the kept manifest", ex);
            }
        }

        /// <summary>Tell what the last run of the updater did, once, then put
        /// the note away. The updater can only leave what happened in a file.</summary>
        public void ReportLastUpdate()
        {
            var file = Path.Combine(Folder, Path.GetFileName(UpdateDownload.ResultFile));
            UpdaterResult result;
            try
            {
                result = UpdaterProtocol.ReadResult(file);
                // Null means the updater left no result to report.
                if (result == null) return;
                // Deleted before anything is shown, so each result is reported at most once.
                UpdateDownload.TryDelete(file);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warn("Updates: couldn't read the last update's result", ex);
                return;
            }
            Log.InfoFormat("Updates: the update to {0} ended with {1}{2}",
                           result.Version, result.Code,
                           string.IsNullOrEmpty(result.Note) ? "" : " (" + result.Note + ")");
            var text = ResultText(result, Running);
            // Version.ToString gives only the parts the version was built with, so "2.1" does not
            // match a running 2.1.0 here.
            if (result.Installed && string.Equals(result.Version, Running.ToString(), StringComparison.Ordinal))
            {
                // Already there; what is left in the folder is the leftovers of
                // updating.
                UpdateDownload.RemoveOthers(Folder, null);
                if (dialogService != null) dialogService.Notify(text);
            }
            else if (dialogService != null)
            {
                // A cancel was the user's own choice, so it only gets a notification.
                if (result.Code == 1602) dialogService.Notify(text);
                else dialogService.MessageDialog(text, MessageKind.Warning);
            }
        }

        /// <summary>The wording of each way the running of the updater can end,
        /// told apart by the installer's or the updater's exit code.</summary>
        public static string ResultText(UpdaterResult r, Version running)
        {
            var stillOnOwn = " " + ProductName + " is still " + running + ".";
            // Checked before the switch, so the 3010 and 0 cases below only see a version other
            // than the running one.
            if (r.Installed && string.Equals(r.Version, running.ToString(), StringComparison.Ordinal))
                return ProductName + " was updated to " + r.Version + "."
                    + (r.Code == 3010 ? " Windows asks for a restart to finish it." : "");
            switch (r.Code)
            {
                case 1602: // cancelled by the user
                    return "The update to " + r.Version + " was cancelled." + stillOnOwn;
                case 1618: // another installation in progress
                    return "Another installation was running, so the update to " + r.Version
                        + " wasn't installed." + stillOnOwn + " Try again once it has finished.";
                case 3010: // installed, restart required
                case 0:
                    return "The update to " + r.Version + " was installed, but this is still "
                        + ProductName + " " + running + ". Restart Windows, then start " + ProductName
                        + " again.";
                default:
                    // -4 to -1 are the updater's own failures, with a note on why.
                    if (r.Code >= -4 && r.Code <= -1)
                        return "The update to " + r.Version + " wasn't installed: " + r.Note + "."
                               + stillOnOwn + " Try again from the update icon or Options.";
                    return "The update to " + r.Version + " didn't install (Windows Installer error "
                           + r.Code + ")." + stillOnOwn
                           + (string.IsNullOrEmpty(r.InstallerLog) ? "" : " Windows Installer's log: " + r.InstallerLog);
            }
        }

        private void RaiseAll()
        {
            var handler = PropertyChanged;
            if (handler == null) return;
            // Every property derived from state, manifest, problem or the settings is listed here.
            // RunningText is left out because Running is set only in the constructor.
            foreach (var name in new[] { "State", "Manifest", "Problem", "IsChecking", "HasUpdate", "IsAvailable", "UpdateText", "StatusText" })
                handler(this, new PropertyChangedEventArgs(name));
        }
    }
}
