/*
 * Puts the application's prompts in front of the user: Windows Forms file pickers, WPF message,
 * confirm and speed dialogs, modal tool windows, a progress overlay hosted by a MaterialDesign
 * DialogHost, and snackbar notifications. Message-style dialogs go through OnUiThread, so they can
 * be asked for from any thread, and then through ShowMessageDialog, which picks an owner and
 * blocks until the dialog closes. The file pickers share GetDefaultDirectory and ShowFileDialog,
 * which fall back to a project folder and give an empty result on cancel. RunWithProgress opens
 * the overlay, runs the work inside its opened handler, and rethrows any failure to its own caller
 * once the overlay has closed.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using log4net;
using MaterialDesignThemes.Wpf;
using CyreNia.Localization;
using CyreNia.View;
using CyreNia.View.Generate;
using CyreNia.View.Import;
using CyreNia.ViewModel;
using CyreNia.ViewModel.Generate;
using CyreNia.ViewModel.Import;
using Dialogs = CyreNia.View.Dialogs;
using Forms = System.Windows.Forms;

namespace CyreNia.Services
{
    /// <summary>Shows the application's dialogs, file pickers, progress overlays
    /// and notifications.</summary>
    internal class DialogService : IDialogService
    {
        /// <summary>
        /// Identifier of the DialogHost that both RunWithProgress overloads open their overlay in.
        /// </summary>
        private const string RootDialogIdentifier = "RootDialog";

        private static readonly ILog Log = LogManager.GetLogger(typeof(DialogService));

        /// <summary>
        /// Exposed through MessageQueue for binding; each message that Notify enqueues stays up for
        /// four seconds.
        /// </summary>
        private readonly SnackbarMessageQueue messageQueue = new SnackbarMessageQueue(TimeSpan.FromSeconds(4));

        /// <summary>
        /// Holds the motor load window only while LoadMotorDialog has it open, and is null
        /// otherwise.
        /// </summary>
        private MotorLoadView motorLoadView;

        public SnackbarMessageQueue MessageQueue
        {
            get { return messageQueue; }
        }

        public string ShowSaveFileDialog(string defaultDir, string ext)
        {
            using (var dialog = new Forms.SaveFileDialog())
            {
                return ShowFileDialog(dialog, defaultDir, ext);
            }
        }

        public string ShowSaveFileDialog(string defaultDir, string ext, string fileName)
        {
            using (var dialog = new Forms.SaveFileDialog { FileName = fileName ?? string.Empty })
            {
                return ShowFileDialog(dialog, defaultDir, ext);
            }
        }

        public string ShowOpenFileDialog(string defaultDir, string ext)
        {
            using (var dialog = new Forms.OpenFileDialog())
            {
                return ShowFileDialog(dialog, defaultDir, ext);
            }
        }

        public string[] ShowOpenFilesDialog(string defaultDir, string ext)
        {
            using (var dialog = new Forms.OpenFileDialog { Multiselect = true })
            {
                dialog.InitialDirectory = GetDefaultDirectory(defaultDir);
                if (!string.IsNullOrWhiteSpace(ext))
                {
                    dialog.Filter = ext;
                }
                // Cancelling gives an empty array rather than null, so callers can loop over the
                // result without checking it first.
                return dialog.ShowDialog() == Forms.DialogResult.OK ? dialog.FileNames : new string[0];
            }
        }

        public SaveChangesResult SaveChangesDialog(string message)
        {
            var dialog = new Dialogs.SaveChangesDialog(message) { Owner = Application.Current.MainWindow };
            dialog.ShowDialog();
            return dialog.Result;
        }

        public bool ConfirmDialog(string message, string confirmText, string cancelText, MessageKind kind = MessageKind.Warning)
        {
            // The dialog is built and shown on the UI thread even when asked for from another
            // thread, and Confirmed is read only after it has closed.
            return OnUiThread(() => ShowMessageDialog(message, kind, confirmText, cancelText, null)).Confirmed;
        }

        public bool ConfirmDialog(string message, string confirmText, string cancelText, string dontAskText,
                                  out bool dontAskAgain, MessageKind kind = MessageKind.Warning)
        {
            var dialog = OnUiThread(() => ShowMessageDialog(message, kind, confirmText, cancelText, dontAskText));
            // This is read from the closed dialog whether or not it was confirmed, so a cancel can
            // still carry the tick.
            dontAskAgain = dialog.DontAskAgain;
            return dialog.Confirmed;
        }

        public void MessageDialog(string message, MessageKind kind = MessageKind.Information)
        {
            OnUiThread(() => ShowMessageDialog(message, kind, UIStrings.DialogOk, null, null));
        }

        public void ErrorDialog(string message)
        {
            MessageDialog(message, MessageKind.Error);
        }

        /// <summary>Asks for the speed of a move; null when cancelled.</summary>
        public int? MoveSpeedDialog(string message, int speedPercent)
        {
            // Passing speedPercent makes ShowMessageDialog show the speed control, seeded with
            // that value.
            var dialog = OnUiThread(() => ShowMessageDialog(message, MessageKind.Warning, UIStrings.DialogOk,
                                                            UIStrings.OptionsCancel, null, speedPercent));
            if (!dialog.Confirmed)
            {
                return null;
            }
            return dialog.SpeedPercent;
        }

        /// <summary>Asks for a confirmation that closes by itself after
        /// <paramref name="wait"/>; null when nobody answered in time.</summary>
        public bool? ConfirmWithin(string message, string confirmText, string cancelText, TimeSpan wait,
                                   MessageKind kind = MessageKind.Warning)
        {
            return OnUiThread<bool?>(() =>
            {
                var dialog = new Dialogs.MessageDialog(message, kind, confirmText, cancelText, null);
                var owner = Application.Current.MainWindow;
                if (owner != null && owner.IsLoaded)
                {
                    dialog.Owner = owner;
                }
                else
                {
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                bool timedOut = false;
                // A DispatcherTimer ticks on this UI thread, inside the message loop that
                // ShowDialog keeps running. It is started first because ShowDialog blocks until
                // the dialog closes.
                var timer = new DispatcherTimer { Interval = wait };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    // Set before Close so that the checks after ShowDialog can tell a timeout from
                    // a cancel.
                    timedOut = true;
                    dialog.Close();
                };
                timer.Start();
                try
                {
                    dialog.ShowDialog();
                }
                finally
                {
                    // Also stopped here, so a dialog answered early is not closed again when the
                    // interval would have elapsed.
                    timer.Stop();
                }
                // With a 30-second wait, confirming after 10 s gives true, pressing cancel gives
                // false, and no answer within 30 s gives null.
                if (dialog.Confirmed)
                {
                    return true;
                }
                if (!timedOut)
                {
                    return false;
                }
                return null;
            });
        }

        private static Dialogs.MessageDialog ShowMessageDialog(string message, MessageKind kind, string confirmText,
                                                               string cancelText, string dontAskText, int? speedPercent = null)
        {
            var dialog = new Dialogs.MessageDialog(message, kind, confirmText, cancelText, dontAskText);
            if (speedPercent.HasValue)
            {
                dialog.ShowSpeed(speedPercent.Value);
            }
            var owner = Application.Current.MainWindow;
            // The main window becomes the owner only when it exists and is loaded; otherwise the
            // dialog centres itself on the screen.
            if (owner != null && owner.IsLoaded)
            {
                dialog.Owner = owner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            dialog.ShowDialog();
            return dialog;
        }

        private static T OnUiThread<T>(Func<T> show)
        {
            var dispatcher = Application.Current.Dispatcher;
            // Dispatcher.Invoke is synchronous, so a worker-thread caller blocks until the user
            // has closed the dialog and gets the same result a UI-thread caller would.
            if (!dispatcher.CheckAccess())
            {
                return dispatcher.Invoke(show);
            }
            return show();
        }

        /// <summary>Runs <paramref name="work"/> behind the progress overlay, or
        /// without it when there is no dialog host.</summary>
        public async Task RunWithProgress(string message, Func<IProgress<string>, Task> work)
        {
            if (work == null)
            {
                return;
            }
            var view = new Dialogs.ProgressDialog { Message = message };
            // Progress<T> posts each report to the synchronization context current at
            // construction, so reports made from background work update the view there.
            var progress = new Progress<string>(m => view.Message = m);
            Exception failure = null;
            try
            {
                // The handler is async void, so an exception escaping it would never reach this
                // method. It is therefore caught into failure and rethrown after the overlay is
                // gone.
                DialogOpenedEventHandler opened = async (sender, args) =>
                {
                    try
                    {
                        await work(progress);
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }
                    finally
                    {
                        // Closing the session is what completes the DialogHost.Show task; without
                        // this in finally, a failing work would leave the await below unfinished.
                        args.Session.Close();
                    }
                };
                await DialogHost.Show(view, RootDialogIdentifier, opened);
            }
            catch (InvalidOperationException e)
            {
                // An InvalidOperationException from DialogHost.Show is taken to mean there is no
                // host with that identifier. The same work then runs with no overlay, and its
                // exceptions propagate directly.
                Log.Warn("RunWithProgress: no dialog host, running without the overlay", e);
                await work(progress);
            }
            if (failure != null)
            {
                // ExceptionDispatchInfo keeps the work's original stack trace when its exception
                // is rethrown to this method's caller.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        /// <summary>As above, with a cancel button the work can switch on and off
        /// through its reports.</summary>
        public async Task RunWithProgress(string message, Func<IProgress<ProgressReport>, CancellationToken, Task> work)
        {
            if (work == null)
            {
                return;
            }
            // The source is disposed only after the work has finished, because both the overlay
            // path and the fallback await the work inside this block.
            using (var cancel = new CancellationTokenSource())
            {
                var view = new Dialogs.ProgressDialog { Message = message };
                view.CancelRequested += (s, e) =>
                {
                    // The button is disabled at once; stopping is left to the work, which watches
                    // the token.
                    view.CanCancel = false;
                    cancel.Cancel();
                };
                var progress = new Progress<ProgressReport>(r =>
                {
                    view.Message = r.Message;
                    // Once cancel has been requested, no report can turn the button back on: a
                    // report with CanCancel true after a click still gives false.
                    view.CanCancel = r.CanCancel && !cancel.IsCancellationRequested;
                });
                Exception failure = null;
                try
                {
                    DialogOpenedEventHandler opened = async (sender, args) =>
                    {
                        try
                        {
                            await work(progress, cancel.Token);
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                        }
                        finally
                        {
                            args.Session.Close();
                        }
                    };
                    await DialogHost.Show(view, RootDialogIdentifier, opened);
                }
                catch (InvalidOperationException e)
                {
                    Log.Warn("RunWithProgress: no dialog host, running without the overlay", e);
                    await work(progress, cancel.Token);
                }
                if (failure != null)
                {
                    ExceptionDispatchInfo.Capture(failure).Throw();
                }
            }
        }

        public void Notify(string message)
        {
            messageQueue.Enqueue(message);
        }

        private string GetDefaultDirectory(string defaultDir)
        {
            // Falls back first to the project default path, then to an empty string when neither
            // exists. Directory.Exists is false for null or empty input, so a missing argument
            // also falls back.
            if (!Directory.Exists(defaultDir))
            {
                defaultDir = Utilities.GetProjectDefaultFilePath();
                if (!Directory.Exists(defaultDir))
                {
                    defaultDir = string.Empty;
                }
            }
            return defaultDir;
        }

        private string ShowFileDialog(Forms.FileDialog dialog, string defaultDir, string ext)
        {
            defaultDir = GetDefaultDirectory(defaultDir);
            if (!string.IsNullOrWhiteSpace(ext))
            {
                dialog.Filter = ext;
            }
            // An empty directory is left unset, so the picker chooses its own starting folder.
            if (!string.IsNullOrWhiteSpace(defaultDir))
            {
                dialog.InitialDirectory = defaultDir;
            }
            if (dialog.ShowDialog() != Forms.DialogResult.OK)
            {
                // Cancel gives an empty string, not null.
                return string.Empty;
            }
            return dialog.FileName;
        }

        public bool? ShowUserSettings()
        {
            var window = new UserSettings { Owner = Application.Current.MainWindow };
            window.ShowDialog();
            return window.DialogResult;
        }

        public void LoadMotorDialog(MotorLoadViewModel viewModel)
        {
            motorLoadView = new MotorLoadView(viewModel) { Owner = Application.Current.MainWindow };
            motorLoadView.ShowDialog();
            motorLoadView = null;
        }

        public void AboutDialog()
        {
            new AboutView { Owner = Application.Current.MainWindow }.ShowDialog();
        }

        public bool ShowImportDialog(ImportViewModel viewModel)
        {
            // GetValueOrDefault turns a null dialog result into false.
            return new ImportWindow(viewModel) { Owner = Application.Current.MainWindow }.ShowDialog().GetValueOrDefault();
        }

        public bool ShowGenerateDialog(GenerateViewModel viewModel)
        {
            return new GenerateWindow(viewModel) { Owner = Application.Current.MainWindow }.ShowDialog().GetValueOrDefault();
        }

        public bool ShowUpdateDialog(UpdateViewModel viewModel, Window owner = null)
        {
            // An explicit owner lets the update window sit over a window other than the main one.
            return new UpdateWindow(viewModel) { Owner = owner ?? Application.Current.MainWindow }.ShowDialog().GetValueOrDefault();
        }
    }
}
