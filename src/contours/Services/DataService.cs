/*
 * Keeps one current project, which is never null after construction, and the show, profile and
 * axis selected in it, plus the page modes and the game controller found. The selection setters
 * keep the selections in step: a profile picks its own show, and a show drops a profile it does
 * not hold. Projects are read and written through the injected serializer. A save goes to a
 * temporary file that is then moved over the target. Each time a project is made current or saved,
 * Keep stores its state in the Caretaker as the baseline for unsaved changes. Adding, copying and
 * deleting axes also adds or removes their profiles in every show. Errors are either handed back
 * as text or shown in a dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using CommonServiceLocator;
using CoolMuscle.Joysticks;
using CyreNia.Localization;
using CyreNia.Model;
using CyreNia.Properties;
using CyreNia.ViewModel;
using GalaSoft.MvvmLight;
using log4net;

namespace CyreNia.Services
{
    /// <summary>
    /// Holds the project being worked on and what is selected in it, the page the application is on
    /// and what it does there; opens, saves and backs up project files, and adds, copies and removes
    /// axes. After a project is opened, made or saved its state is kept with the <see cref="Caretaker"/>,
    /// which later states are compared with for unsaved changes.
    /// </summary>
    public class DataService : ObservableObject, IDataService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DataService));

        /// <summary>How many recent projects are remembered.</summary>
        public const int RecentProjectsKept = 10;

        /// <summary>
        /// The constructor rejects null here, so every load and save below can use it without a
        /// check.
        /// </summary>
        private readonly ISerializerService serializer;
        private readonly RecordedSelectedObservableCollection recordedPoints = new RecordedSelectedObservableCollection();
        private readonly JoystickController joystick = new JoystickController();

        /// <summary>
        /// Every value given to Use is a new or loaded project, and a null load result is turned
        /// away first, so the members below read this without checks.
        /// </summary>
        private Project selectedProject;
        private Show selectedShow;
        private Profile selectedProfile;
        private Axis selectedAxis;
        private Modes mode;
        private CreateModes createMode;
        private TestModes testMode;
        private bool testLoopPending;
        private bool inEdit;
        private int startTime;
        /// <summary>
        /// The setter puts JoystickInfo.None in place of null, so HasController and JoystickName
        /// read it directly.
        /// </summary>
        private JoystickInfo joystickInfo = JoystickInfo.None;

        public DataService(ISerializerService serializer)
        {
            if (serializer == null)
                throw new ArgumentNullException("serializer");
            this.serializer = serializer;
            // Even the empty starting project is kept as a baseline, so it only counts as changed
            // once it is edited.
            Use(new Project());
        }

        #region Selection and modes

        public Project SelectedProject
        {
            get { return selectedProject; }
        }

        public Show SelectedShow
        {
            get { return selectedShow; }
            set
            {
                // Set returns false for the same show, and nothing below runs then.
                if (!Set(ref selectedShow, value, "SelectedShow"))
                    return;
                // A selected profile that the new show lacks is dropped, and so is any profile
                // when the show is cleared to null, so the two selections never disagree.
                if (selectedProfile != null && (value == null || !value.Profiles.Contains(selectedProfile)))
                    SelectedProfile = null;
            }
        }

        public Profile SelectedProfile
        {
            get { return selectedProfile; }
            set
            {
                // The show is switched first, while the old profile is still selected, so the show
                // setter clears that one when the new show lacks it; only then is the new profile
                // stored.
                if (value != null && value.AssociatedShow != null && value.AssociatedShow != selectedShow)
                    SelectedShow = value.AssociatedShow;
                Set(ref selectedProfile, value, "SelectedProfile");
            }
        }

        public Axis SelectedAxis
        {
            get { return selectedAxis; }
            set { Set(ref selectedAxis, value, "SelectedAxis"); }
        }

        public Modes Mode
        {
            get { return mode; }
            set { Set(ref mode, value, "Mode"); }
        }

        public CreateModes CreateMode
        {
            get { return createMode; }
            set
            {
                // InRecord is read before and after the change, so its notice is raised only when
                // Record is entered or left, not on a move between two other modes.
                bool recording = InRecord;
                if (Set(ref createMode, value, "CreateMode") && recording != InRecord)
                    RaisePropertyChanged("InRecord");
            }
        }

        public TestModes TestMode
        {
            get { return testMode; }
            set
            {
                // InTestRun is derived from TestMode, so each real change of the mode also reports
                // it.
                if (Set(ref testMode, value, "TestMode"))
                    RaisePropertyChanged("InTestRun");
            }
        }

        public bool InTestRun
        {
            get { return testMode == TestModes.Run; }
        }

        public bool TestLoopPending
        {
            get { return testLoopPending; }
            set { Set(ref testLoopPending, value, "TestLoopPending"); }
        }

        public bool InEdit
        {
            get { return inEdit; }
            set { Set(ref inEdit, value, "InEdit"); }
        }

        public bool InRecord
        {
            get { return createMode == CreateModes.Record; }
        }

        public int StartTime
        {
            get { return startTime; }
            set { Set(ref startTime, value, "StartTime"); }
        }

        public RecordedSelectedObservableCollection RecordedPoints
        {
            get { return recordedPoints; }
        }

        #endregion

        #region The game controller

        public JoystickController Joystick
        {
            get { return joystick; }
        }

        public JoystickInfo JoystickInfo
        {
            get { return joystickInfo; }
            set
            {
                // The two derived properties are reported only when the stored value actually
                // changed.
                if (Set(ref joystickInfo, value ?? JoystickInfo.None, "JoystickInfo"))
                {
                    RaisePropertyChanged("JoystickName");
                    RaisePropertyChanged("HasController");
                }
            }
        }

        public bool HasController
        {
            // An empty instance guid stands for no controller.
            get { return joystickInfo.InstanceGuid != Guid.Empty; }
        }

        public string JoystickName
        {
            get { return joystickInfo.Name; }
        }

        public void RefreshControllers()
        {
            // This goes through the setter, so a null result is stored as None.
            JoystickInfo = Utilities.FindJoystick(this);
        }

        #endregion

        #region Shows

        public int ShowIndex(Show show)
        {
            // Gives -1 for null, and IndexOf gives -1 for a show not in the project.
            return show == null ? -1 : selectedProject.Shows.IndexOf(show);
        }

        public void ShowMove(Show target, Show moved)
        {
            int from = ShowIndex(moved);
            int to = ShowIndex(target);
            // Both shows must be in the project and differ; Move(0, 2) on A, B, C gives B, C, A,
            // so the moved show takes the target's index and the target shifts toward it.
            if (from < 0 || to < 0 || from == to)
                return;
            selectedProject.Shows.Move(from, to);
        }

        public void ShowNew()
        {
            // The first of "Show 1", "Show 2", ... no show has yet.
            string name = NextName(UIStrings.DefaultShowPropertyName, 1, selectedProject.Shows.Select(s => s.Name));
            // The show is appended and selected, and selecting it drops a selected profile it does
            // not hold.
            Show show = new Show(selectedProject, name);
            selectedProject.Shows.Add(show);
            SelectedShow = show;
            Log.InfoFormat("Shows: added {0}", name);
        }

        public bool ShowDelete(Show show, out string error)
        {
            error = null;
            // A null show, or one already gone from the project, counts as deleted: true with no
            // error.
            if (show == null || !selectedProject.Shows.Contains(show))
                return true;
            // Not while a take is recorded or edited, or a show runs: that work would be left without its show.
            if (InRecord || InEdit || InTestRun
                || show.Profiles.Any(p => p.Axis != null && p.Axis.Motor != null && p.Axis.Motor.SplineStreaming))
            {
                // The show stays and the caller gets the busy reason inside the delete message.
                error = string.Format(ErrorStrings.ShowDeleteError, UIStrings.ShowDeleteBusy);
                return false;
            }
            selectedProject.Shows.Remove(show);
            Log.InfoFormat("Shows: deleted {0}", show.Name);
            return true;
        }

        #endregion

        #region Project files

        public void ProjectNew()
        {
            Use(new Project());
            Log.Info("Project: new");
        }

        public bool ProjectLoad(string fileName)
        {
            string error;
            // This overload shows any error in a dialog; the one with the out parameter leaves
            // that to its caller.
            if (ProjectLoad(fileName, out error))
                return true;
            Tell(error);
            return false;
        }

        public bool ProjectLoad(string fileName, out string error)
        {
            error = null;
            Project project;
            try
            {
                project = serializer.Deserialize<Project>(fileName);
            }
            catch (Exception e) when (e is SerializationException || e is XmlException || e is InvalidCastException)
            {
                // Content that does not read as a project gets the general load message, while
                // file errors in the next catch pass on their own message; any other exception is
                // not caught here.
                Log.Warn("Project: " + fileName + " is no project file", e);
                error = ErrorStrings.ProjectLoadError;
                return false;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException
                                      || e is NotSupportedException)
            {
                Log.Warn("Project: " + fileName + " can't be read", e);
                error = e.Message;
                return false;
            }
            // A null result is treated like a file holding no project.
            if (project == null)
            {
                error = ErrorStrings.ProjectLoadError;
                return false;
            }
            // The shows are linked to the axes and the stale groups and rig entries are pruned
            // before Use keeps the baseline, so these repairs never count as unsaved changes.
            foreach (Show show in project.Shows)
                show.LinkAxes(project.Axes);
            project.PruneAxisGroups();
            project.PruneModelRig();
            Use(project);
            Log.InfoFormat("Project: opened {0}: {1} axes, {2} shows", fileName, project.Axes.Count, project.Shows.Count);
            return true;
        }

        public bool ProjectSave(string fileName)
        {
            string error;
            if (ProjectSave(fileName, out error))
                return true;
            Tell(error);
            return false;
        }

        public bool ProjectSave(string fileName, out string error)
        {
            // Keep runs only after a successful write, so after a failed save the changes still
            // count as unsaved.
            if (!Write(fileName, out error))
                return false;
            Keep();
            Log.InfoFormat("Project: saved {0}", fileName);
            return true;
        }

        public string ProjectSaveBackup(string fileName)
        {
            string backup;
            string error;
            try
            {
                // The backup goes beside the file, named as the file's stem, then " backup ", then
                // the local time in invariant culture, then the extension; a name without an
                // extension gets the application's own.
                string folder = Path.GetDirectoryName(Path.GetFullPath(fileName));
                string extension = Path.GetExtension(fileName);
                backup = Path.Combine(folder, Path.GetFileNameWithoutExtension(fileName) + " backup "
                    + DateTime.Now.ToString("yyyy-MM-dd HHmmss", System.Globalization.CultureInfo.InvariantCulture)
                    + (string.IsNullOrEmpty(extension) ? Resources.Application_Ext : extension));
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                Tell(string.Format(ErrorStrings.ProjectSaveError, e.Message));
                return null;
            }
            // No Keep here: the baseline stays the last real save, so a backup does not clear
            // unsaved changes.
            if (!Write(backup, out error))
            {
                Tell(error);
                return null;
            }
            Log.InfoFormat("Project: backed up to {0}", backup);
            return backup;
        }

        public void AddRecentProject(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return;
            // A new collection, so that what shows the list sees it change.
            var recent = new StringCollection();
            if (Settings.Default.RecentProjects != null)
                recent.AddRange(Settings.Default.RecentProjects.Cast<string>().ToArray());
            // Earlier entries for the same path, compared without regard to case, are removed from
            // a list copy so the file appears once, at the top.
            foreach (string same in recent.Cast<string>()
                         .Where(f => string.Equals(f, fileName, StringComparison.OrdinalIgnoreCase)).ToList())
                recent.Remove(same);
            recent.Insert(0, fileName);
            // Trims from the end, so the oldest entries beyond RecentProjectsKept are dropped.
            while (recent.Count > RecentProjectsKept)
                recent.RemoveAt(recent.Count - 1);
            Settings.Default.RecentProjects = recent;
            Settings.Default.Save();
        }

        // Writes the project to a file beside the one named, then puts it in its place, so a write
        // that fails leaves the file as it was.
        private bool Write(string fileName, out string error)
        {
            error = null;
            string writing = null;
            try
            {
                string full = Path.GetFullPath(fileName);
                // The temporary file is the full path with ".saving" added, so it sits in the same
                // folder as the target.
                writing = full + ".saving";
                serializer.Serialize(selectedProject, writing);
                // The move is made with overwrite set, so an existing file is replaced only once
                // the whole project has been written.
                File.Move(writing, full, true);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException
                                      || e is NotSupportedException || e is SerializationException)
            {
                Log.Warn("Project: can't write " + fileName, e);
                error = string.Format(ErrorStrings.ProjectSaveError, e.Message);
                // writing stays null only if GetFullPath threw; otherwise the partial file is
                // deleted, and a failure there is ignored so the first error is the one reported.
                if (writing != null)
                {
                    try { File.Delete(writing); }
                    catch (Exception) { }
                }
                return false;
            }
        }

        // Works on the project from now on, with nothing in it selected, as it stands.
        private void Use(Project project)
        {
            // The old project's baseline is dropped from the Caretaker, keyed by its Id.
            if (selectedProject != null)
                Caretaker.Instance.RemoveMemento(selectedProject.Id);
            // The selections are cleared before the swap, so none points into the project being
            // left.
            SelectedProfile = null;
            SelectedShow = null;
            SelectedAxis = null;
            selectedProject = project;
            Keep();
            RaisePropertyChanged("SelectedProject");
        }

        // Keeps the project's state as it stands, as the state it has no unsaved changes in.
        private void Keep()
        {
            Caretaker.Instance.SetMemento(selectedProject.Id, selectedProject.CreateMemento());
        }

        private static void Tell(string error)
        {
            if (string.IsNullOrEmpty(error))
                return;
            // The dialog service is found through the service locator; an empty message shows
            // nothing.
            ServiceLocator.Current.GetInstance<IDialogService>().MessageDialog(error, MessageKind.Error);
        }

        #endregion

        #region Axes

        public void AxisNew()
        {
            Project project = selectedProject;
            Axis axis = new Axis(NextAxisName(), project.AxisProperties);
            // Only axes that have a colour are counted when the next colour is picked.
            axis.Color = AxisColours.NextFor(project.Axes.Where(a => !a.ColourMissing).Select(a => a.Color));
            Add(axis, project.Axes.Count);
        }

        public void AxisDuplicate()
        {
            Axis original = selectedAxis;
            Project project = selectedProject;
            if (original == null || !project.Axes.Contains(original))
                return;
            // A copy is numbered from 2 after its original's trimmed name, so "Lift" gives "Lift
            // 2", or "Lift 3" when "Lift 2" is taken; a blank name falls back to the default stem,
            // still from 2.
            Axis copy = new Axis(NextAxisName(original.Name), original.AxisProperties);
            copy.Description = original.Description;
            copy.Program = original.Program;
            copy.PositionDecimalPoints = original.PositionDecimalPoints;
            copy.TargetSpeed = original.TargetSpeed;
            copy.TargetAcceleration = original.TargetAcceleration;
            // The values are copied into the copy's own homing parameters object, which is not
            // shared with the original.
            CopyHoming(original.AxisHomingParameters, copy.AxisHomingParameters);
            copy.Color = AxisColours.NextFor(project.Axes.Where(a => !a.ColourMissing).Select(a => a.Color));
            // The copy is inserted directly after its original.
            Add(copy, project.Axes.IndexOf(original) + 1);
        }

        public void AxisDelete()
        {
            Axis axis = selectedAxis;
            Project project = selectedProject;
            if (axis == null || !project.Axes.Contains(axis))
                return;
            int index = project.Axes.IndexOf(axis);
            // The profile selection is cleared before the shows lose their profiles for this axis.
            if (selectedProfile != null && selectedProfile.AxisId == axis.Id)
                SelectedProfile = null;
            foreach (Show show in project.Shows)
                show.RemoveProfiles(axis.Id);
            project.Axes.Remove(axis);
            project.ForgetAxis(axis.Id);
            // This selects the axis before the removed one, or the new first axis: deleting index
            // 2 of 4 selects index 1, and deleting index 0 selects index 0.
            SelectedAxis = project.Axes.Count == 0 ? null : project.Axes[Math.Max(0, Math.Min(index, project.Axes.Count) - 1)];
            Log.InfoFormat("Axes: deleted {0}", axis.Name);
        }

        // Puts a new axis into the project where asked, with a profile in every show, and selects it.
        private void Add(Axis axis, int index)
        {
            Project project = selectedProject;
            // The index is clamped to 0 through the count, so too large an index appends.
            project.Axes.Insert(Math.Max(0, Math.Min(index, project.Axes.Count)), axis);
            foreach (Show show in project.Shows)
                show.AddProfile(axis);
            SelectedAxis = axis;
            Log.InfoFormat("Axes: added {0}", axis.Name);
        }

        // The first of "Axis 1", "Axis 2", ... (or of the name given, numbered) no axis has yet.
        private string NextAxisName(string like = null)
        {
            string stem = string.IsNullOrWhiteSpace(like) ? UIStrings.DefaultAxisPropertyName : like.Trim();
            return NextName(stem, like == null ? 1 : 2, selectedProject.Axes.Select(a => a.Name));
        }

        // The stem and the first number from first on that none of the names taken has.
        private static string NextName(string stem, int first, IEnumerable<string> taken)
        {
            for (int number = first; ; number++)
            {
                string name = stem + " " + number;
                // Names are compared without regard to case, so an existing "axis 1" also blocks
                // "Axis 1".
                if (!taken.Any(t => string.Equals(t, name, StringComparison.OrdinalIgnoreCase)))
                    return name;
            }
        }

        private static void CopyHoming(AxisHomingParameters from, AxisHomingParameters to)
        {
            to.K45HomingDirection = from.K45HomingDirection;
            to.K46HomingMethod = from.K46HomingMethod;
            to.K47HomingTorque = from.K47HomingTorque;
            to.K48HomingOffset = from.K48HomingOffset;
            to.K42HomingSpeed = from.K42HomingSpeed;
            to.K27HomingInput = from.K27HomingInput;
        }

        #endregion
    }
}
