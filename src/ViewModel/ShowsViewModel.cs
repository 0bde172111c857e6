using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using CommonServiceLocator;
using CyreNia.Model;
using CyreNia.Services;
using CyreNia.ViewModel.Import;
using log4net;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// The shows of the project and their profiles, as the tree of the Create page shows them. Choosing a row
    /// chooses its show or profile in the data service; dragging a show onto another moves it there; files
    /// dropped on the tree are imported.
    /// </summary>
    public class ShowsViewModel : MyViewModelBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ShowsViewModel));

        private readonly ObservableCollection<ShowTreeItem> showTreeItems = new ObservableCollection<ShowTreeItem>();
        private Project project;
        private object selectedItem;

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
