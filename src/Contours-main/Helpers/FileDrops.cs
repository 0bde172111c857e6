/*
 * Decides what a drop of files onto the application would do, and carries it out. FileDropRule
 * sorts the dropped paths into an import, a project to open, or nothing, using the application's
 * project extension. Effect turns that kind into Copy or None: for an import it asks the shows
 * view model, and for a project it asks the project-open command. Take checks Effect, classifies
 * again, and queues the import or open on the given dispatcher.
 */
using CyreNia.Model;
using CyreNia.Properties;
using CyreNia.ViewModel;
using CyreNia.ViewModel.Import;
using CommonServiceLocator;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace CyreNia.Helpers
{
    /// <summary>
    /// Drag and drop of files onto the application: import spreadsheets go to the shows, and a project
    /// file is opened.
    /// </summary>
    public static class FileDrops
    {
        public static bool Carries(IDataObject data)
        {
            // False both for null data and for data without the file-drop format.
            return (data != null) && data.GetDataPresent(DataFormats.FileDrop);
        }

        /// <summary>
        /// The effect the drop would have for this data.
        /// </summary>
        public static DragDropEffects Effect(IDataObject data)
        {
            IList<string> files;
            switch (Classify(data, out files))
            {
                case FileDropKind.Import:
                    return ServiceLocator.Current.GetInstance<ShowsViewModel>().CanImportDropped
                        ? DragDropEffects.Copy
                        : DragDropEffects.None;
                case FileDropKind.OpenProject:
                    return ServiceLocator.Current.GetInstance<ApplicationViewModel>().ProjectOpenCommand.CanExecute(null)
                        ? DragDropEffects.Copy
                        : DragDropEffects.None;
                default:
                    return DragDropEffects.None;
            }
        }

        public static void Take(IDataObject data, Show show, Profile profile, Dispatcher dispatcher)
        {
            IList<string> files;
            // Nothing starts unless Effect would have shown the drop as allowed.
            if (Effect(data) == DragDropEffects.None) return;

            FileDropKind kind = Classify(data, out files);
            // BeginInvoke queues the work, so it runs after this call returns. The open command is
            // asked again inside, since its state can change in the meantime.
            dispatcher.BeginInvoke((System.Action)(() =>
                {
                    if (kind == FileDropKind.OpenProject)
                    {
                        ApplicationViewModel application = ServiceLocator.Current.GetInstance<ApplicationViewModel>();
                        if (application.ProjectOpenCommand.CanExecute(null))
                            application.ProjectOpenFile(files[0]);
                    }
                    else
                        ServiceLocator.Current.GetInstance<ShowsViewModel>().ImportDropped(files, show, profile);
                }));
        }

        static FileDropKind Classify(IDataObject data, out IList<string> files)
        {
            // Set to an empty array first, so callers get a non-null list when there is no file
            // drop.
            files = new string[0];
            if (!Carries(data)) return FileDropKind.None;

            return FileDropRule.Classify(data.GetData(DataFormats.FileDrop) as string[], Resources.Application_Ext, out files);
        }
    }
}
