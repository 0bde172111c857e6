/*
 * Runs the motor search on a thread-pool task and merges what it finds into a serial-number
 * dictionary guarded by one lock, then refills the Connections rows and calls Relink, which
 * matches the followed project's axes to those motors. Connecting goes through a progress callback
 * and a problem callback given at construction, and each motor's Connect runs on the thread pool.
 * A motor's Lost event is checked against the set of motors being disconnected on purpose, and the
 * rest of its handling is posted to the captured synchronization context. Changes of the selected
 * project and of its Axes collection each trigger a fresh Relink.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CoolMuscle.Communication;
using CyreNia.Localization;
using CyreNia.Model;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using log4net;

namespace CyreNia.Services
{
    /// <summary>
    /// The motors found on the bus and the project's axes linked to them by serial number: finds the
    /// motors, links and unlinks axes, and connects and disconnects their motors. An axis linked to a
    /// motor that was found has it as its <see cref="Axis.Motor"/>. A motor that goes without being
    /// disconnected is told with a <see cref="MotorLostMessage"/>; every change of the links or the
    /// connections with a <see cref="ConnectionsChangedMessage"/>, on the thread the service was made on.
    /// </summary>
    public class ConnectionService : ObservableObject, IConnectionService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ConnectionService));

        private readonly IDataService dataService;
        /// <summary>
        /// Runs a piece of work under a message with a progress reporter; the public constructor
        /// routes this to the dialog service's RunWithProgress.
        /// </summary>
        private readonly Func<string, Func<IProgress<string>, Task>, Task> withProgress;
        /// <summary>
        /// Shows a problem text to the user; the public constructor makes it a warning dialog.
        /// </summary>
        private readonly Action<string> tell;
        /// <summary>
        /// Taken from the constructing thread; when null, OnContext runs every action inline on
        /// whatever thread raised it.
        /// </summary>
        private readonly SynchronizationContext context;
        /// <summary>
        /// Guards motors and leaving, which Motor_Lost reads before it knows which thread it is on.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Changed only in Take, outside the lock, with IsRefilling set around the edits.
        /// </summary>
        private readonly ObservableCollection<Connection> connections = new ObservableCollection<Connection>();

        // The motors found, by serial number; a connected motor is kept until it is disconnected.
        private readonly Dictionary<string, MotorConnection> motors = new Dictionary<string, MotorConnection>(StringComparer.Ordinal);

        // The motors being disconnected on purpose: their Lost is no loss.
        private readonly HashSet<MotorConnection> leaving = new HashSet<MotorConnection>();

        /// <summary>
        /// The project being followed; its Axes collection is watched so adding or removing axes
        /// relinks.
        /// </summary>
        private Project project;
        private bool isSearching;
        private bool isRefilling;
        private string searchStatus = string.Empty;

        public ConnectionService(IDataService dataService, IDialogService dialogService)
            : this(dataService, (message, work) => dialogService.RunWithProgress(message, work),
                   message => dialogService.MessageDialog(message, MessageKind.Warning))
        {
        }

        /// <summary>
        /// Captures SynchronizationContext.Current, so Lost handling lands on the thread this is
        /// built on. It then subscribes to the data service and follows its current project, which
        /// already relinks and sends one ConnectionsChangedMessage.
        /// </summary>
        internal ConnectionService(IDataService dataService, Func<string, Func<IProgress<string>, Task>, Task> withProgress,
                                   Action<string> tell)
        {
            if (dataService == null)
            {
                throw new ArgumentNullException("dataService");
            }
            this.dataService = dataService;
            this.withProgress = withProgress;
            this.tell = tell;
            context = SynchronizationContext.Current;
            dataService.PropertyChanged += DataService_PropertyChanged;
            Follow(dataService.SelectedProject);
        }

        public ObservableCollection<Connection> Connections
        {
            get { return connections; }
        }

        public bool IsSearching
        {
            get { return isSearching; }
            private set { Set(ref isSearching, value, "IsSearching"); }
        }

        /// <summary>Whether <see cref="Connections"/> is being filled again just now.</summary>
        public bool IsRefilling
        {
            get { return isRefilling; }
            private set { Set(ref isRefilling, value, "IsRefilling"); }
        }

        public string SearchStatus
        {
            get { return searchStatus; }
            private set { Set(ref searchStatus, value ?? string.Empty, "SearchStatus"); }
        }

        /// <summary>
        /// A call made while a search is running returns at once. A failure of the search or of
        /// Take is logged and shown through SearchStatus. Changed is sent after the finally, so it
        /// is sent even when the search failed.
        /// </summary>
        public async void Refresh()
        {
            if (IsSearching)
            {
                return;
            }
            IsSearching = true;
            SearchStatus = UIStrings.ConnectionsSearching;
            try
            {
                // FindMotors runs on the thread pool, and the await resumes on the caller's
                // context, so Take and its collection edits run there.
                IList<MotorConnection> found = await Search();
                Take(found);
                SearchStatus = FoundText(found.Count);
            }
            catch (Exception e)
            {
                Log.Error("Connections: the search for motors failed", e);
                SearchStatus = string.Format(CultureInfo.CurrentCulture, UIStrings.ConnectionsSearchFailed, e.Message);
            }
            finally
            {
                IsSearching = false;
            }
            Changed();
        }

        /// <summary>
        /// Skips axes with no serial number or already connected. The problem is captured by the
        /// closure and told only after the progress work has ended and Changed is sent.
        /// </summary>
        public async Task ConnectWithProgressAsync(Axis axis)
        {
            if (axis == null || !axis.HasConnectionInfo || axis.IsConnected)
            {
                return;
            }
            string problem = null;
            await withProgress(string.Format(CultureInfo.CurrentCulture, UIStrings.ConnectionsConnecting, axis.Name, axis.SerialNo),
                async progress => { problem = await ConnectOne(axis); });
            Changed();
            if (problem != null)
            {
                tell(problem);
            }
        }

        public async Task ConnectAllWithProgressAsync()
        {
            // The list is taken before any work starts, so axes added during the connect pass are
            // not included.
            List<Axis> axes = project == null ? new List<Axis>()
                : project.Axes.Where(a => a.HasConnectionInfo && !a.IsConnected).ToList();
            if (axes.Count == 0)
            {
                return;
            }
            var problems = new List<string>();
            await withProgress(UIStrings.ConnectionsConnectingAll, async progress =>
            {
                // One search up front when any motor is unknown. ConnectOne still searches again
                // for each serial that is still missing; for example, with three axes and one
                // absent serial, the bus is searched twice.
                if (axes.Any(a => Found(a.SerialNo) == null))
                {
                    Take(await Search());
                }
                for (int i = 0; i < axes.Count; i++)
                {
                    // Counts from one: the second of three axes reports 2 and 3 along with its
                    // name and serial number.
                    progress.Report(string.Format(CultureInfo.CurrentCulture, UIStrings.ConnectionsConnectingMany,
                        i + 1, axes.Count, axes[i].Name, axes[i].SerialNo));
                    string problem = await ConnectOne(axes[i]);
                    if (problem != null)
                    {
                        problems.Add(problem);
                    }
                }
            });
            Changed();
            if (problems.Count > 0)
            {
                tell(string.Join(Environment.NewLine, problems));
            }
        }

        /// <summary>
        /// byUser only changes the log text; both paths disconnect the same way.
        /// </summary>
        public void Disconnect(Axis axis, bool byUser)
        {
            if (axis == null || !axis.IsConnected)
            {
                return;
            }
            // Leave marks the motor as leaving, so the Lost raised by the disconnect sends no
            // MotorLostMessage.
            Leave(axis.Motor);
            Log.InfoFormat("Connections: {0}'s motor {1} disconnected{2}", axis.Name, axis.SerialNo, byUser ? " by the user" : string.Empty);
            Changed();
        }

        public void DisconnectAll()
        {
            if (project == null)
            {
                return;
            }
            // ToList copies the axes first, because leaving a motor can change what IsConnected
            // returns during the loop.
            foreach (Axis axis in project.Axes.Where(a => a.IsConnected).ToList())
            {
                Leave(axis.Motor);
            }
            Log.Info("Connections: every motor disconnected");
            Changed();
        }

        /// <summary>
        /// The serial number is trimmed, and a null, blank or unchanged one does nothing. For
        /// example, if axis A holds "123" and B is given "123", A is forgotten (its motor
        /// disconnected if connected), B takes the number, and Relink hands B the found motor
        /// unconnected.
        /// </summary>
        public void AddConnectionInfo(Axis axis, string serialNo)
        {
            string serial = serialNo == null ? null : serialNo.Trim();
            if (axis == null || string.IsNullOrEmpty(serial) || serial == axis.SerialNo)
            {
                return;
            }
            // A motor drives one axis: whichever had it lets go of it.
            if (project != null)
            {
                foreach (Axis other in project.Axes.Where(a => a != axis && a.SerialNo == serial).ToList())
                {
                    Forget(other);
                }
            }
            // The axis's own earlier link is dropped before the new number is set, so its old
            // motor is disconnected.
            if (axis.HasConnectionInfo)
            {
                Forget(axis);
            }
            axis.SerialNo = serial;
            Relink();
            Log.InfoFormat("Connections: {0} linked to motor {1}", axis.Name, serial);
            Changed();
        }

        public void RemoveConnectionInfo(Axis axis)
        {
            if (axis == null || !axis.HasConnectionInfo)
            {
                return;
            }
            Log.InfoFormat("Connections: {0} unlinked from motor {1}", axis.Name, axis.SerialNo);
            Forget(axis);
            Relink();
            Changed();
        }

        /// <summary>
        /// When no axis in the project has the row's serial, only the row's flag is cleared, and no
        /// ConnectionsChangedMessage is sent.
        /// </summary>
        public void RemoveConnectionInfo(Connection connection)
        {
            if (connection == null)
            {
                return;
            }
            Axis axis = project == null ? null : project.Axes.FirstOrDefault(a => a.SerialNo == connection.SerialNo);
            if (axis != null)
            {
                RemoveConnectionInfo(axis);
                return;
            }
            connection.HasAxis = false;
        }

        /// <summary>Disconnects every motor and lets go of the project.</summary>
        public void Cleanup()
        {
            // Unsubscribes first so a late project change cannot relink during the cleanup. The
            // motors dictionary itself is left as it is.
            dataService.PropertyChanged -= DataService_PropertyChanged;
            Watch(project, false);
            List<MotorConnection> all;
            lock (gate)
            {
                all = motors.Values.ToList();
            }
            foreach (MotorConnection motor in all)
            {
                // Lost is unhooked before the disconnect, so these disconnects reach no handler
                // here.
                motor.Lost -= Motor_Lost;
                if (motor.IsConnected)
                {
                    Leave(motor);
                }
            }
        }

        private static Task<IList<MotorConnection>> Search()
        {
            return Task.Run(() => MotorConnection.FindMotors());
        }

        private static string FoundText(int count)
        {
            if (count == 0)
            {
                return UIStrings.ConnectionsFoundNone;
            }
            return count == 1 ? UIStrings.ConnectionsFoundOne
                : string.Format(CultureInfo.CurrentCulture, UIStrings.ConnectionsFoundMany, count);
        }

        // Links the axis to its motor, searching the bus when it was not found yet, and connects it;
        // what went wrong, or null.
        private async Task<string> ConnectOne(Axis axis)
        {
            // When the serial is unknown, one fresh search is made before giving up with a
            // not-found message.
            string serial = axis.SerialNo;
            if (Found(serial) == null)
            {
                Take(await Search());
            }
            MotorConnection motor = Found(serial);
            if (motor == null)
            {
                Log.WarnFormat("Connections: {0}'s motor {1} wasn't found", axis.Name, serial);
                return string.Format(CultureInfo.CurrentCulture, UIStrings.ConnectionsNotFound, axis.Name, serial);
            }
            // The motor is set before Connect, so an axis whose connect fails still holds the
            // motor, unconnected.
            axis.Motor = motor;
            bool connected;
            try
            {
                // An exception from Connect is logged and counted as not connected, so it becomes
                // a problem text rather than a throw.
                connected = await Task.Run(() => motor.Connect());
            }
            catch (Exception e)
            {
                Log.Error("Connections: connecting " + axis.Name + "'s motor " + serial + " failed", e);
                connected = false;
            }
            if (!connected)
            {
                return string.Format(CultureInfo.CurrentCulture, UIStrings.ConnectionsNotConnected, axis.Name, serial);
            }
            Log.InfoFormat("Connections: {0}'s motor {1} connected on {2}", axis.Name, serial, motor.Address);
            return null;
        }

        private MotorConnection Found(string serial)
        {
            MotorConnection motor;
            lock (gate)
            {
                // A null serial gives null without touching the dictionary.
                return serial != null && motors.TryGetValue(serial, out motor) ? motor : null;
            }
        }

        // The motors a search found: they are the ones listed, with those still connected.
        private void Take(IList<MotorConnection> found)
        {
            lock (gate)
            {
                foreach (MotorConnection motor in found)
                {
                    MotorConnection known;
                    // A known motor is replaced only when it is not connected and is a different
                    // instance, so a connected motor keeps its object even when the search returns
                    // a new one for its serial. The Lost handler moves from the old instance to
                    // the new one.
                    if (!motors.TryGetValue(motor.MotorSerialNo, out known) || (!known.IsConnected && !ReferenceEquals(known, motor)))
                    {
                        if (known != null)
                        {
                            known.Lost -= Motor_Lost;
                        }
                        motors[motor.MotorSerialNo] = motor;
                        motor.Lost += Motor_Lost;
                    }
                }
                // A motor missing from this search is dropped only if it is not connected. For
                // example, with {A connected, B} known and {C} found, the result is {A, C}.
                foreach (string serial in motors.Keys.ToList())
                {
                    MotorConnection motor = motors[serial];
                    if (!motor.IsConnected && !found.Any(m => m.MotorSerialNo == serial))
                    {
                        motor.Lost -= Motor_Lost;
                        motors.Remove(serial);
                    }
                }
            }

            IsRefilling = true;
            try
            {
                // Rows whose serial is no longer in motors are removed first; the remaining ones
                // are then added or have their address updated.
                foreach (Connection gone in connections.Where(c => Found(c.SerialNo) == null).ToList())
                {
                    connections.Remove(gone);
                }
                List<MotorConnection> listed;
                lock (gate)
                {
                    listed = motors.Values.ToList();
                }
                foreach (MotorConnection motor in listed)
                {
                    Connection connection = connections.FirstOrDefault(c => c.SerialNo == motor.MotorSerialNo);
                    if (connection == null)
                    {
                        connections.Add(new Connection(motor.MotorSerialNo, motor.Address));
                    }
                    else
                    {
                        connection.Address = motor.Address;
                    }
                }
            }
            finally
            {
                IsRefilling = false;
            }
            Log.InfoFormat("Connections: {0} motors found: {1}", found.Count, string.Join(", ", found.Select(m => m.MotorSerialNo)));
            // Relink runs last, so axes see the motor objects just stored.
            Relink();
        }

        // Gives each axis the motor of its serial number, where it was found (a connected motor
        // stays with its axis), disconnects the motors no axis has, and marks the motors linked.
        private void Relink()
        {
            List<Axis> axes = project == null ? new List<Axis>() : project.Axes.ToList();
            foreach (Axis axis in axes)
            {
                MotorConnection motor = Found(axis.SerialNo);
                // A connected axis keeps its motor even if its serial now maps elsewhere or
                // nowhere; any other axis gets the found motor, or null.
                if (!ReferenceEquals(axis.Motor, motor) && !axis.IsConnected)
                {
                    axis.Motor = motor;
                }
            }
            List<MotorConnection> all;
            lock (gate)
            {
                all = motors.Values.ToList();
            }
            // A connected motor that no axis of the current project holds is disconnected,
            // including motors of axes just removed or of a project just left.
            foreach (MotorConnection motor in all.Where(m => m.IsConnected && !axes.Any(a => ReferenceEquals(a.Motor, m))))
            {
                Log.InfoFormat("Connections: motor {0} has no axis now, so it is disconnected", motor.MotorSerialNo);
                Leave(motor);
            }
            foreach (Connection connection in connections)
            {
                // HasAxis is decided by serial number, not by motor, so a row is marked even when
                // its motor was not found.
                connection.HasAxis = axes.Any(a => a.SerialNo == connection.SerialNo);
            }
        }

        // Unlinks the axis: its motor is disconnected and it forgets the serial number.
        private void Forget(Axis axis)
        {
            if (axis.IsConnected)
            {
                Leave(axis.Motor);
            }
            axis.Motor = null;
            axis.SerialNo = null;
        }

        private void Leave(MotorConnection motor)
        {
            lock (gate)
            {
                // Added before Disconnect, so a Lost raised before Disconnect returns is ignored.
                // It is removed in finally, so a later real loss is reported. A failed disconnect
                // is logged, not thrown.
                leaving.Add(motor);
            }
            try
            {
                motor.Disconnect();
            }
            catch (Exception e)
            {
                Log.Warn("Connections: disconnecting motor " + motor.MotorSerialNo + " failed", e);
            }
            finally
            {
                lock (gate)
                {
                    leaving.Remove(motor);
                }
            }
        }

        private void Motor_Lost(object sender, EventArgs e)
        {
            var motor = sender as MotorConnection;
            lock (gate)
            {
                // Only this check runs on the raising thread; the lookup and the messages run on
                // the captured context.
                if (motor == null || leaving.Contains(motor))
                {
                    return;
                }
            }
            OnContext(() =>
            {
                // The axis is found by motor reference, so a MotorLostMessage goes out only when
                // an axis still holds that motor. Changed is sent in every case.
                Axis axis = project == null ? null : project.Axes.FirstOrDefault(a => ReferenceEquals(a.Motor, motor));
                Log.WarnFormat("Connections: motor {0}{1} went", motor.MotorSerialNo, axis == null ? string.Empty : " (" + axis.Name + ")");
                if (axis != null)
                {
                    Messenger.Default.Send(new MotorLostMessage(axis));
                }
                Changed();
            });
        }

        private void DataService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedProject")
            {
                Follow(dataService.SelectedProject);
            }
        }

        // The project whose axes are linked: the last one's axes let go of their motors.
        private void Follow(Project next)
        {
            // Order matters: the new project is set before Relink, so motors held only by the old
            // project's axes are disconnected. Those axes lose their Motor afterwards unless they
            // also belong to the new project.
            if (ReferenceEquals(project, next))
            {
                return;
            }
            Watch(project, false);
            Project last = project;
            project = next;
            Watch(project, true);
            Relink();
            if (last != null)
            {
                foreach (Axis axis in last.Axes.Where(a => project == null || !project.Axes.Contains(a)))
                {
                    axis.Motor = null;
                }
            }
            Changed();
        }

        private void Watch(Project p, bool on)
        {
            if (p == null)
            {
                return;
            }
            // Always unsubscribing first keeps the handler from being attached twice.
            p.Axes.CollectionChanged -= Axes_CollectionChanged;
            if (on)
            {
                p.Axes.CollectionChanged += Axes_CollectionChanged;
            }
        }

        /// <summary>
        /// Relink disconnects the motors of removed axes; those axes then drop their Motor, unless
        /// they are still in the collection, as after a move.
        /// </summary>
        private void Axes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Relink();
            if (e.OldItems != null)
            {
                foreach (Axis axis in e.OldItems.OfType<Axis>().Where(a => project == null || !project.Axes.Contains(a)))
                {
                    axis.Motor = null;
                }
            }
            Changed();
        }

        private void Changed()
        {
            Messenger.Default.Send(new ConnectionsChangedMessage());
        }

        private void OnContext(Action action)
        {
            // Runs inline when there is no captured context or the caller is already on it.
            // Otherwise Post queues the action and returns before it runs.
            if (context == null || context == SynchronizationContext.Current)
            {
                action();
            }
            else
            {
                context.Post(s => action(), null);
            }
        }
    }
}
