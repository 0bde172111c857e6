/*
 * Connects a connection service to a view of found connections and project axes. It offers
 * commands to connect or disconnect every axis that has connection info, to remove connection info
 * from a row, and to start a motor search. It listens to the service's collection and
 * property-change events and to three messenger messages, and re-raises property and can-execute
 * notifications so bound labels and buttons refresh. The label and enabled state of the
 * connect-all button both come from NextToggle, which counts the selected project's axes. Cleanup
 * detaches the two service handlers it can reach.
 */
using log4net;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Model;
using CyreNia.Services;
using GalaSoft.MvvmLight.Messaging;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using CyreNia;
using System.Collections.ObjectModel;
using System;

namespace CyreNia.ViewModel
{
    public class ConnectionsViewModel : MyViewModelBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ConnectionsViewModel));
        private readonly IConnectionService connectionService;

        private RelayCommand<object> removeConnectionInfoCommand;
        private Axis selectedAxis;
        private Connection selectedConnection;

        public ConnectionsViewModel(
            IDataService dataService,
            IDialogService dialogService,
            IConnectionService connectionService)
            : base(dataService, dialogService)
        {
            // The check throws before any handler is attached, so a null service leaves nothing
            // subscribed.
            if (connectionService == null)
            {
                Log.Fatal("ConnectionsViewModel: Connecton Service is Null");
                throw new ArgumentNullException("connectionService", @"Connection service is null");
            }

            // Initialize the connection service.
            this.connectionService = connectionService;

            // From the connection service subscribe to connections collection changed event.
            this.connectionService.Connections.CollectionChanged += Connections_CollectionChanged;

            // Initialize the selections to null.
            selectedConnection = null;
            selectedAxis = null;

            // Set up the Find Motors command.
            FindMotorsCommand = new RelayCommand(FindMotors, CanFindMotors);
            ToggleAllCommand = new RelayCommand(ToggleAll, CanToggleAll);

            // Monitor the connection service for progress updates (e.g., during search).
            if (this.connectionService is INotifyPropertyChanged notifyService)
            {
                // Only a service that implements INotifyPropertyChanged feeds search status and
                // searching changes here. Without it, SearchStatus, SearchingForMotors and the
                // Find Motors button's enabled state are read once and never refreshed.
                notifyService.PropertyChanged += ConnectionService_PropertyChanged;
            }

            // Subscribe to the ConnectionsSelectedAxisChanged message.
            Messenger.Default.Register<ConnectionsSelectedAxisChangedMessage>(
                this, m => { SelectedAxis = ((GenericMessage<Axis>)m).Content; });

            // Subscribe to the ConnnectionsSelectedConnectionChanged message.
            Messenger.Default.Register<ConnectionsSelectedConnectionChangedMessage>(
                this, m => { SelectedConnection = ((GenericMessage<Connection>)m).Content; });
            
            // Linking or unlinking changes which axes have connection info. The remove command and
            // the connect-all state are therefore re-evaluated on this message.
            Messenger.Default.Register<ConnectionsChangedMessage>(
                this, m => { RefreshRowCommands(); });
            
        }

        private void RefreshRowCommands()
        {
            // The getter builds the command lazily, so this call creates it if no binding has
            // asked for it yet.
            RemoveConnectionInfoCommand.RaiseCanExecuteChanged();
            RaiseToggleAll();
        }



        public RelayCommand ToggleAllCommand { get; private set; }

        /// <summary>
        /// True exactly when the next press would disconnect; a None result, for example with no
        /// selected project, reads as false.
        /// </summary>
        public bool AllConnected => NextToggle() == ConnectAllAction.Disconnect;

        /// <summary>
        ///     What next press does - work out the one thing and read the answer, so the button's label and
        ///     its enabled state can't disagree about it.
        /// </summary>
        private ConnectAllAction NextToggle()
        {
            Project project = dataService.SelectedProject;
            if (project == null)
            {
                return ConnectAllAction.None;
            }

            // Only axes with connection info are counted. A connected axis without info adds to
            // neither number, so it never affects the toggle.
            int withInfo = project.Axes.Count(a => a.HasConnectionInfo);
            int connected = project.Axes.Count(a => a.HasConnectionInfo && a.IsConnected);

            return ConnectAllToggleRule.Next(withInfo, connected);
        }

        private bool CanToggleAll()
        {
            return NextToggle() != ConnectAllAction.None;
        }

        /// <summary>
        /// async void because RelayCommand takes a plain Action. NextToggle is evaluated again at
        /// press time, so the action follows the current counts, and None does nothing.
        /// </summary>
        private async void ToggleAll()
        {
            switch (NextToggle())
            {
                case ConnectAllAction.Connect:
                    await connectionService.ConnectAllWithProgressAsync();
                    break;

                case ConnectAllAction.Disconnect:
                    connectionService.DisconnectAll();
                    break;
            }

            // This runs after ConnectAllWithProgressAsync completes or DisconnectAll returns, so
            // the label and enabled state reflect the new connected count.
            RaiseToggleAll();
        }

        private void RaiseToggleAll()
        {
            RaisePropertyChanged("AllConnected");
            ToggleAllCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// A different project means different axes to count, so both the label and the command
        /// state must be re-read.
        /// </summary>
        protected override void SelectedProjectChanged()
        {
            RaiseToggleAll();
        }

        public async void Connect(Axis axis)
        {
            await connectionService.ConnectWithProgressAsync(axis);
        }

        /// <summary>
        ///     Disconnect from the given Axis.
        /// </summary>
        public void Disconnect(Axis axis)
        {
            connectionService.Disconnect(axis, true);
        }

        public RelayCommand<object> RemoveConnectionInfoCommand
        {
            // The parameter is either a Connection row or an Axis. Anything that isn't a
            // Connection is cast with as, so it reaches the Axis overload, and a non-Axis arrives
            // as null. In CanExecute, && binds tighter than ||: an Axis must have connection info,
            // a Connection must have an axis, and null is rejected.
            get { return removeConnectionInfoCommand 
                        ?? (removeConnectionInfoCommand = new RelayCommand<object>(
                            o => { if (o is Connection row) connectionService.RemoveConnectionInfo(row);
                                   else connectionService.RemoveConnectionInfo(o as Axis); },
                            o => o is Axis axis && axis.HasConnectionInfo || o is Connection linked && linked.HasAxis)); }
        }

        #region Find Motors Feature

        /// <summary>
        /// Gets the command to trigger motor discovery.
        /// </summary>
        public RelayCommand FindMotorsCommand { get; private set; }

        /// <summary>
        /// Starts the search for motors.
        /// </summary>
        private void FindMotors()
        {
            connectionService.Refresh(); 
        }

        /// <summary>
        /// Determines if the search can be executed (i.e. not already searching).
        /// </summary>
        private bool CanFindMotors()
        {
            // A search can't be restarted while one runs. The button comes back only when the
            // service raises IsSearching and ConnectionService_PropertyChanged calls
            // RaiseCanExecuteChanged.
            return !connectionService.IsSearching;
        }

        /// <summary>
        /// Indicates whether a motor search is currently in progress.
        /// </summary>
        public bool SearchingForMotors => connectionService.IsSearching;

        /// <summary>
        /// Real-time status message from the search process.
        /// </summary>
        public string SearchStatus => connectionService.SearchStatus;

        /// <summary>
        /// Monitors the Connection Service's SearchStatus and IsSearching changes
        /// to trigger UI refreshes and update the "Find Motors" button state.
        /// </summary>
        private void ConnectionService_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // nameof gives just the member name, such as "SearchStatus", so this matches the name the
        // service raises. The view model's own property names are what get re-raised.
        if (e.PropertyName == nameof(connectionService.SearchStatus))
        {
            RaisePropertyChanged(nameof(SearchStatus));
        }

        if (e.PropertyName == nameof(connectionService.IsSearching))
        {
            RaisePropertyChanged(nameof(SearchingForMotors));
            FindMotorsCommand.RaiseCanExecuteChanged();
        }
    }

        #endregion

        #region Properties

        public ObservableCollection<Connection> FoundConnections
        {
            get { return connectionService.Connections; }
        }

        public Axis SelectedAxis
        {
            get { return selectedAxis; }
            set { Set(ref selectedAxis, value); }
        }

        public Connection SelectedConnection
        {
            get { return selectedConnection; }
            set { Set(ref selectedConnection, value); }
        }

        public bool ConnectionAllowDrop
        {
            // Dropping is allowed only when at least one connection has been found.
            // Connections_CollectionChanged re-raises this whenever the count can change.
            get { return connectionService.Connections.Count > 0; }
        }

        #endregion

        public override void Cleanup()
        {
            // Any exception here, including one from base.Cleanup, is swallowed, so Cleanup never
            // throws to its caller.
            try
            {
                if (connectionService != null && connectionService.Connections != null)
                {
                    // Detaching removes the service's reference back to this view model through
                    // the handler.
                    connectionService.Connections.CollectionChanged -= Connections_CollectionChanged;
                }

                if (connectionService is INotifyPropertyChanged notifyService)
                {
                    notifyService.PropertyChanged -= ConnectionService_PropertyChanged;
                }

                base.Cleanup();
            }
            catch (Exception)
            {
            }
        }

        private void Connections_CollectionChanged(object sender,
                                                   NotifyCollectionChangedEventArgs e)
        {
            // The collection instance is the same one, but its count changed, so the drop flag and
            // the bound list are both re-announced.
            RaisePropertyChanged("ConnectionAllowDrop");
            RaisePropertyChanged("FoundConnections");
        }
    }
}
