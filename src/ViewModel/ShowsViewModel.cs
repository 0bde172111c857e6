using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using CommonServiceLocator;
using CyreNia.Generate;
using CyreNia.Localization;
using CyreNia.Model;
using CyreNia.Services;
using CyreNia.ViewModel.Generate;
using CyreNia.ViewModel.Import;
using GalaSoft.MvvmLight.CommandWpf;
using log4net;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// The shows of the project and their profiles, as the tree of the Create page shows them. Choosing a row
    /// chooses its show or profile in the data service; dragging a show onto another moves it there; files
    /// dropped on the tree are imported; the AI helper opens on the chosen show or profile.
    /// </summary>
    public class ShowsViewModel : MyViewModelBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ShowsViewModel));

        private readonly ObservableCollection<ShowTreeItem> showTreeItems = new ObservableCollection<ShowTreeItem>();
        private Project project;
        private object selectedItem;
        private RelayCommand generateCommand;
        private RelayCommand newShowCommand;
        private RelayCommand deleteShowCommand;

        public ShowsViewModel(IDataService dataService, IDialogService dialogService)
            : base(dataService, dialogService)
        {
            AttachProject(dataService.SelectedProject);
        }

        /// <summary>The data service the rows choose their show or profile in.</summary>
        public IDataService DataService
        {
            get { return dataService; }
        }

        /// <summary>One row for each show of the project, in the project's order.</summary>
        public ObservableCollection<ShowTreeItem> ShowTreeItems
        {
            get { return showTreeItems; }
        }

        /// <summary>
        /// The show or profile chosen in the tree. Setting it chooses the show, or the profile and its show, in
        /// the data service.
        /// </summary>
        public object SelectedItem
        {
            get { return selectedItem; }
            set
            {
                Set(ref selectedItem, value);

                Profile profile = value as Profile;
                Show show = value as Show;
                if (profile != null)
                {
                    if (profile.AssociatedShow != null && !Equals(dataService.SelectedShow, profile.AssociatedShow))
                    {
                        dataService.SelectedShow = profile.AssociatedShow;
                    }
                    dataService.SelectedProfile = profile;
                }
                else if (show != null)
                {
                    dataService.SelectedShow = show;
                    dataService.SelectedProfile = null;
                }
            }
        }

        /// <summary>Whether files dropped on the tree can be imported now: a project is open and nothing is being recorded, edited or run.</summary>
        public bool CanImportDropped
        {
            get
            {
                return dataService.SelectedProject != null
                    && dataService.CreateMode != CreateModes.Record
                    && dataService.CreateMode != CreateModes.Edit
                    && !dataService.InTestRun;
            }
        }

        /// <summary>
        /// Imports files dropped on the tree: on a profile's row into that profile's axis, on a show's row into
        /// that show, elsewhere as the import chooses.
        /// </summary>
        public void ImportDropped(IList<string> files, Show show, Profile profile)
        {
            if (files == null || files.Count == 0 || !CanImportDropped)
            {
                return;
            }
            if (show != null && profile == null)
            {
                SelectedItem = show;
            }

            Log.InfoFormat("Import: {0} dropped file(s)", files.Count);
            ImportViewModel import = new ImportViewModel(dataService, dialogService,
                ServiceLocator.Current.GetInstance<IMediaService>(),
                ServiceLocator.Current.GetInstance<CreateChartManager>(), profile);
            import.AddPaths(files);
            dialogService.ShowImportDialog(import);
        }

        /// <summary>Opens the AI helper's window on the chosen show, or on the chosen profile's axis alone in its show.</summary>
        public RelayCommand GenerateCommand
        {
            get { return generateCommand ?? (generateCommand = new RelayCommand(Generate, CanGenerate)); }
        }

        /// <summary>Whether the AI helper can open now: a show or profile is chosen and nothing is being recorded, edited or run.</summary>
        private bool CanGenerate()
        {
            return project != null
                && (selectedItem is Show || selectedItem is Profile)
                && dataService.CreateMode != CreateModes.Record
                && dataService.CreateMode != CreateModes.Edit
                && !dataService.InTestRun;
        }

        /// <summary>
        /// What the AI helper edits for a row of the tree: for a profile, that profile's axis alone in its show; for a
        /// show, the whole show over every axis. Null for anything else.
        /// </summary>
        internal static EditScope ScopeFor(Project project, object item, Tuple<double, double> chartRange)
        {
            Profile profile = item as Profile;
            Show show = profile != null ? profile.AssociatedShow : item as Show;
            if (project == null || show == null)
            {
                return null;
            }
            return EditScope.For(project, show, profile, chartRange);
        }

        /// <summary>
        /// Opens the AI helper's window on the chosen show or profile: its versions go into that show, its history is
        /// kept with it, and the conversation ends, its uploaded files deleted, when the window closes. With no API key
        /// it says so instead.
        /// </summary>
        private async void Generate()
        {
            if (!CanGenerate())
            {
                return;
            }
            if (!ApiKeyStore.HasKey)
            {
                dialogService.MessageDialog(UIStrings.GenerateNeedsKey, MessageKind.Information);
                return;
            }

            EditScope scope = ScopeFor(project, selectedItem, EditScope.OptionsChartRange());
            Show show = scope.Show;
            AiModelChooser chooser = new AiModelChooser(AiWindow.Show);
            ModelViewModel rigged = ServiceLocator.Current.GetInstance<ModelViewModel>();
            GenerateViewModel generate = new GenerateViewModel(scope,
                () => new ShowModelClient(ApiKeyStore.Load(), () => ModelTask.Show.With(chooser.Choice)),
                show.AiHistory, CostLog.DefaultPath, new FileJanitor(FileJanitor.DefaultPath),
                new VersionWriter(project, show, InChartUpdate), rigged.ForShowAi(), rigged.ForShowAi, chooser: chooser);

            Log.InfoFormat("Generate: opened on {0}", scope.OnlyProfile != null ? "profile " + scope.OnlyProfile.Name : "show " + show.Name);
            dialogService.ShowGenerateDialog(generate);
            await generate.EndAsync();
        }

        /// <summary>Writes into the show with the time chart held still, so it redraws once the write is done.</summary>
        private static void InChartUpdate(Action write)
        {
            RecordChart chart = ServiceLocator.Current.GetInstance<CreateChartManager>().CreateChart;
            if (chart == null)
            {
                write();
                return;
            }
            chart.Updating = true;
            try
            {
                write();
            }
            finally
            {
                chart.Updating = false;
            }
        }

        /// <summary>Adds a show named as the app names them to the project, and chooses it in the tree.</summary>
        public RelayCommand NewShowCommand
        {
            get { return newShowCommand ?? (newShowCommand = new RelayCommand(NewShow, () => project != null)); }
        }

        /// <summary>Asks, then takes the chosen show out of the project, or says why it can't.</summary>
        public RelayCommand DeleteShowCommand
        {
            get { return deleteShowCommand ?? (deleteShowCommand = new RelayCommand(DeleteShow, () => project != null && dataService.SelectedShow != null)); }
        }

        private void NewShow()
        {
            dataService.ShowNew();
            ShowTreeItem item = showTreeItems.FirstOrDefault(x => ReferenceEquals(x.Show, dataService.SelectedShow));
            if (item != null)
            {
                item.IsSelected = true;
            }
        }

        private void DeleteShow()
        {
            Show show = dataService.SelectedShow;
            if (show == null || !dialogService.ConfirmDialog(string.Format(UIStrings.CreateDeleteShowQuestion, show.Name),
                    UIStrings.CreateDeleteShowConfirm, UIStrings.OptionsCancel, MessageKind.Warning))
            {
                return;
            }
            string error;
            if (!dataService.ShowDelete(show, out error))
            {
                dialogService.MessageDialog(error, MessageKind.Error);
            }
        }

        protected override void SelectedProjectChanged()
        {
            AttachProject(dataService.SelectedProject);
        }

        private void AttachProject(Project value)
        {
            if (project != null)
            {
                project.Shows.CollectionChanged -= Shows_CollectionChanged;
            }

            project = value;
            SelectedItem = null;
            Rebuild();

            if (project != null)
            {
                project.Shows.CollectionChanged += Shows_CollectionChanged;
            }
        }

        private void Rebuild()
        {
            foreach (ShowTreeItem item in showTreeItems)
            {
                item.Dispose();
            }
            showTreeItems.Clear();

            if (project == null)
            {
                return;
            }
            foreach (Show show in project.Shows)
            {
                showTreeItems.Add(new ShowTreeItem(show, this));
            }
        }

        private void Shows_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    int at = e.NewStartingIndex;
                    foreach (Show show in e.NewItems)
                    {
                        ShowTreeItem item = new ShowTreeItem(show, this);
                        if (at >= 0 && at <= showTreeItems.Count)
                        {
                            showTreeItems.Insert(at++, item);
                        }
                        else
                        {
                            showTreeItems.Add(item);
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (Show show in e.OldItems)
                    {
                        foreach (ShowTreeItem item in showTreeItems.Where(x => ReferenceEquals(x.Show, show)).ToList())
                        {
                            item.Dispose();
                            showTreeItems.Remove(item);
                        }
                        // The chosen show is no longer there to choose.
                        if (ReferenceEquals(dataService.SelectedShow, show))
                        {
                            SelectedItem = null;
                            dataService.SelectedProfile = null;
                            dataService.SelectedShow = null;
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Move:
                    if (e.OldStartingIndex >= 0 && e.OldStartingIndex < showTreeItems.Count
                        && e.NewStartingIndex >= 0 && e.NewStartingIndex < showTreeItems.Count)
                    {
                        showTreeItems.Move(e.OldStartingIndex, e.NewStartingIndex);
                    }
                    break;
                default:
                    Rebuild();
                    break;
            }
        }

        public override void Cleanup()
        {
            if (project != null)
            {
                project.Shows.CollectionChanged -= Shows_CollectionChanged;
                project = null;
            }
            foreach (ShowTreeItem item in showTreeItems)
            {
                item.Dispose();
            }
            showTreeItems.Clear();
            base.Cleanup();
        }
    }
}
