using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CyreNia.ViewModel;

namespace CyreNia.Services
{
    /// <summary>The application's dialogs, file pickers, progress overlays and notifications.</summary>
    public interface IDialogService
    {
        /// <summary>Asks where to save, in a folder and for files of a filter; empty when cancelled.</summary>
        string ShowSaveFileDialog(string defaultDir, string ext);

        /// <summary>As above, with a file name offered.</summary>
        string ShowSaveFileDialog(string defaultDir, string ext, string fileName);

        /// <summary>Asks which file to open; empty when cancelled.</summary>
        string ShowOpenFileDialog(string defaultDir, string ext);

        /// <summary>Asks which files to open; none when cancelled.</summary>
        string[] ShowOpenFilesDialog(string defaultDir, string ext);

        /// <summary>Asks whether to save the changes; Cancel when closed.</summary>
        SaveChangesResult SaveChangesDialog(string message);

        /// <summary>Asks to confirm; true when confirmed.</summary>
        bool ConfirmDialog(string message, string confirmText, string cancelText, MessageKind kind = MessageKind.Warning);

        /// <summary>As above, with a box not to be asked again.</summary>
        bool ConfirmDialog(string message, string confirmText, string cancelText, string dontAskText,
                           out bool dontAskAgain, MessageKind kind = MessageKind.Warning);

        /// <summary>Tells a message.</summary>
        void MessageDialog(string message, MessageKind kind = MessageKind.Information);

        /// <summary>Tells an error.</summary>
        void ErrorDialog(string message);

        /// <summary>Asks for the speed of a move, in percent; null when cancelled.</summary>
        int? MoveSpeedDialog(string message, int speedPercent);

        /// <summary>Asks to confirm, closing by itself after a while; null when nobody answered in time.</summary>
        bool? ConfirmWithin(string message, string confirmText, string cancelText, TimeSpan wait,
                            MessageKind kind = MessageKind.Warning);

        /// <summary>Runs work behind the progress overlay.</summary>
        Task RunWithProgress(string message, Func<IProgress<string>, Task> work);

        /// <summary>As above, with a cancel button the work switches on and off through its reports.</summary>
        Task RunWithProgress(string message, Func<IProgress<ProgressReport>, CancellationToken, Task> work);

        /// <summary>Shows a short notice that goes by itself.</summary>
        void Notify(string message);

        /// <summary>Shows the user settings; their dialog result.</summary>
        bool? ShowUserSettings();

        /// <summary>Shows the Load motors window for the view model, until it is closed.</summary>
        void LoadMotorDialog(MotorLoadViewModel viewModel);

        /// <summary>Shows what the application is.</summary>
        void AboutDialog();

        /// <summary>Shows the update window over its owner; true when the update is to be installed.</summary>
        bool ShowUpdateDialog(UpdateViewModel viewModel, Window owner = null);

        /// <summary>Shows the import window; true when the import was made.</summary>
        bool ShowImportDialog(CyreNia.ViewModel.Import.ImportViewModel viewModel);

        /// <summary>Shows the AI helper's window, which writes a show with the AI; its dialog result.</summary>
        bool ShowGenerateDialog(CyreNia.ViewModel.Generate.GenerateViewModel viewModel);
    }
}
