using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using CoolMuscle;
using GalaSoft.MvvmLight.Command;
using CyreNia.Model;

// The Model window.
//
// It loads a model as the rig's shape, and the mates between its parts are solved into the axes they slide
// or turn on. The solved pose is shown in the trees, the mates and the tracks.
namespace CyreNia.ViewModel
{
    public partial class ModelViewModel : MyViewModelBase, IModelAiHost
    {
        // ------- the mates ---------------------------------------------------------------- //

        // The check that goes with `mates`: it names each mate and writes each distance or angle it
        // reports in the unit the window shows.
        private Func<RigConstraints, MateSolver, IList<MatesProblem>> MatesCheckFor(MateSet mates)
        {
            // With no mates or no rig the returned check reports nothing, yet it still takes a
            // build and a solver, so a caller can run it the same way whether or not there is
            // anything to check.
            if (mates == null || rig == null)
            {
                return (b, s) => new List<MatesProblem>();
            }

            // A drive's own name for each mate that has one.
            var names = rig.MateDrives.Where(d => d.Name.Trim().Length > 0)
                .GroupBy(d => d.MateKey)
                .ToDictionary(g => g.Key, g => g.First().Name.Trim());

            // The unit is read once, when the check is made, and the lambdas capture it; a check
            // made before the window switches to inches keeps writing the old unit until a new
            // check is made.
            bool imperial = ShowsInches;
            string unit = LengthUnitText;
            // Looks up a mate's name in order: the drive's own name, then the mate's name in the
            // set, then the bare key when the set does not know it.
            Func<string, string> name = key =>
            {
                string d;
                if (names.TryGetValue(key, out d))
                {
                    return d;
                }
                var m = mates.Find(key);
                return m == null ? key : m.Name;
            };
            // Angles come in radians and are written in degrees with the pattern "0.#", so 0.5236
            // becomes about 30 and then "30°". Lengths are divided by 25.4 when inches are shown,
            // so 50.8 becomes 2 and is written with "0.###"; otherwise they keep their value and
            // the pattern "0.##". The unit text follows after a space.
            Func<double, bool, string> text = (v, angle) => angle
                    ? MatesCheck.Number(v * 180.0 / Math.PI, "0.#") + "°"
                    : MatesCheck.Number(imperial ? v / 25.4 : v, imperial ? "0.###" : "0.##") + " " + unit;

            // The check runs later, against whatever build and solver the caller hands it; an
            // exception is logged and treated as no problems, so a failing check never stops the
            // solve that called it.
            return (b, s) =>
            {
                try
                {
                    return MatesCheck.Run(b, s, mates, name, text);
                }
                catch (Exception ex)
                {
                    Log.Warn("Model mates check failed", ex);
                    return new List<MatesProblem>();
                }
            };
        }

        // The complaints for the model as it is solved, and a line for the window to say.
        public IList<MatesProblem> MatesProblems
        {
            get
            {
                return matesProblems;
            }
        }

        public bool HasMatesProblems
        {
            get { return matesProblems.Count > 0; }
        }

        // The line. Empty when the mates are fine.
        public string MatesProblemsText
        {
            get
            {
                // One problem gets the singular line and any other count gets the number, so 3
                // problems read "3 problems found: see the Mates card."
                switch (matesProblems.Count)
                {
                    case 0:
                        return string.Empty;
                    case 1:
                        return "1 problem found: see the Mates card.";
                    default:
                        return matesProblems.Count + " problems found: see the Mates card.";
                }
            }
        }

        // Takes the problems the check found: logs and shows them when they changed, and after a solve
        // with mates notes them once.
        private void SetMatesProblems(IList<MatesProblem> problems, bool solvedWithMates)
        {
            // A null list is taken as empty, so the comparison and the counts below always have a
            // list to work on.
            problems = problems ?? new List<MatesProblem>();

            // Problems are compared by their text, in order: the same problems in another order
            // count as a change, while a fresh list with the same texts does not, so it is neither
            // logged nor announced again.
            bool changed = !problems.Select(p => p.ToString()).SequenceEqual(matesProblems.Select(p => p.ToString()));
            // The new list is stored even when nothing changed, so the latest instance is the one
            // the properties return.
            matesProblems = problems;

            if (changed)
            {
                foreach (var p in problems)
                {
                    Log.Info("Model mates check: " + p);
                }

                // The three properties all read the stored list, so they are raised together and
                // only on a change.
                foreach (string name in new[] { "MatesProblems", "HasMatesProblems", "MatesProblemsText" })
                {
                    RaisePropertyChanged(name);
                }
                RefreshNodes();
            }

            // A note is written only after a solve that used mates, and only while the one-time
            // flag is still set.
            if (!solvedWithMates || !noteMatesProblems)
            {
                return;
            }

            // The flag is cleared before the count is looked at, so a first solve with no problems
            // uses up the note as well, and later problems are shown only through the card and the
            // line.
            noteMatesProblems = false;
            if (problems.Count > 0)
            {
                // The Mates card has the rest.
                AddNote("The mates: "
                        + (problems.Count == 1 ? "1 problem" : problems.Count + " problems")
                        + " found. See the Mates card.");
            }
        }

        // Takes a solved (or failed) build and the solver behind it, works out which drive moves each
        // part, logs what the solver set up and what the assembly moved, and rebuilds the trees.
        private void Solved(RigConstraints next, MateSolver prepared, long ms)
        {
            // The build and its solver are replaced together before anything below reads them.
            built = next;
            solver = prepared;
            // A failed build passes nothing to CheckMates, with no solve with mates, so no note
            // can come of it.
            if (next == null)
            {
                CheckMates(null, null, null, false);
            }
            // The cached values and the pose's problem belong to the old solve; marking the pose
            // dirty makes the next pose be solved against the new build.
            lastValues = null;
            poseProblem = string.Empty;
            poseDirty = true;

            // The map from part key to drive is built again from nothing on every solve, so a part
            // whose drive has gone is no longer listed.
            movedBy.Clear();
            if (solver != null && rig != null)
            {
                // The drives that drive something, then the ones that stand still, so for a part the mate
                // that turns it wins.
                foreach (var drive in solver.Drives.OrderBy(d => IsDriven(d) ? 0 : 1))
                {
                    // Each entry in a drive's Moves is an index into built.Meshes, and each mesh
                    // entry lists the part keys of that unit. The first drive to claim a key keeps
                    // it, so among drives of the same rank the solver's own order decides.
                    foreach (int u in drive.Moves)
                    {
                        foreach (string key in built.Meshes[u])
                        {
                            // A part in a body is left to the body.
                            if (rig.BodyOf(key) == null && !movedBy.ContainsKey(key))
                            {
                                movedBy[key] = drive;
                            }
                        }
                    }
                }

                // Logs the sizes of the solved set, with the part count of each group joined in
                // group order, for example "3 groups (4, 2, 7 parts)".
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                        "Model: solver set up: {0} units, {1} constraints, {2} drives in {3} groups ({4} parts), {5} ms",
                        solver.Set.Parts.Count, solver.Set.Mates.Count, solver.Drives.Count, solver.GroupCount,
                        string.Join(", ", Enumerable.Range(0, solver.GroupCount)
                                .Select(g => solver.GroupParts(g).Count)), ms));
                // Logs one line for each drive that fights others, naming each one by DriveName.
                foreach (var fight in solver.Drives.Where(d => d.Fights.Count > 0))
                {
                    Log.Info("Model: " + DriveName(fight.Key) + " fights "
                            + string.Join(", ", fight.Fights.Select(f => DriveName(f.Key))));
                }
            }

            // The group count comes from the new solver, so its text is raised on every solve.
            RaisePropertyChanged("GroupsText");

            // What the mates moved, into the log.
            var assembled = solver == null ? null : solver.Assembled;
            // Only a solve that re-assembled the parts for the overrides has anything to log here.
            if (assembled != null)
            {
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                        "Model mates: re-assembled for the overrides: {0} parts moved, up to {1:0.###} mm; {2:0.####} mm off before, {3:0.####} mm after",
                        assembled.PartsMoved, assembled.MostMm, assembled.BeforeMm, assembled.AfterMm));
            }

            // These texts and the mate nodes follow the new solver, so they are refreshed before
            // the tree is rebuilt.
            foreach (string name in new[] { "AssembleText", "HasAssembleText", "MatesCountText" })
            {
                RaisePropertyChanged(name);
            }
            RefreshMateNodes();

            // The tree is rebuilt after the movedBy map is complete, so the part tabs built from
            // it name the right drive.
            RebuildTree();
            RefreshAxisJog();

            // Undo settles only after a successful build; a failed build leaves it as it was.
            if (next != null)
            {
                SettleUndo();
            }
        }

        // Whether a drive drives something: a joint unless it is passive, a mate when it has axes.
        private bool IsDriven(MateDriveInfo d)
        {
            // A joint counts as driven unless it is found in the rig and is passive, so a joint
            // the rig no longer has still counts as driven.
            if (d.IsJoint)
            {
                var joint = rig == null ? null : rig.Joints.FirstOrDefault(j => j.Id == d.Mate.JointId);
                return joint == null || !joint.IsPassive;
            }
            // A mate counts as driven only when the rig holds a drive for its key with at least
            // one drive axis.
            var axes = rig == null ? null : rig.MateDrive(d.Key);
            return axes != null && axes.DriveAxes().Any();
        }

        // A part's name; the assembly when it is the whole of it.
        public string MatePartName(int part)
        {
            // An index below zero or past the solver's parts, or no solver at all, names the whole
            // assembly, so -1 reads "the assembly".
            return part >= 0 && solver != null && part < solver.Set.Parts.Count
                    ? solver.Set.Parts[part].Name : "the assembly";
        }

        // A value in the unit the window shows: an angle in degrees.
        private static double Shown(Mate mate, double v)
        {
            // Angles are held in radians and shown in degrees, so π/2 shows as 90; lengths pass
            // through unchanged.
            return mate.IsAngle ? v * 180.0 / Math.PI : v;
        }

        // A drive's value as it is now, an angle in degrees. NaN when nothing is solved or the key is not
        // one of the drives.
        internal double DriveNow(string key)
        {
            // Takes the first drive with the key; with no solver or no such drive the answer is
            // NaN, so a caller should test for it before showing a number.
            var d = solver == null ? null : solver.Drives.FirstOrDefault(x => x.Key == key);
            return d == null ? double.NaN : Shown(d.Mate, solver.ValueOf(d.Mate));
        }

        // The number of parts a drive moves.
        public int PartsMovedBy(MateDriveInfo drive)
        {
            // Adds up the part keys of each unit the drive moves, and an index past the meshes
            // counts as zero. With Moves {0, 5} and three meshes of two parts each, the result is
            // 2.
            return built == null
                    ? 0
                    : drive.Moves.Sum(u => u < built.Meshes.Count ? built.Meshes[u].Count : 0);
        }

        // What is wrong with a drive: what it fights, a problem the mates check found for it, or that it
        // moves nothing.
        public string DriveWarning(string key)
        {
            // Warnings are chosen in order: fights first, then the first problem whose first mate
            // key is this drive, then the moves-nothing warning. A drive that is passive or has no
            // axes gets no warning for moving nothing.
            var d = solver == null ? null : solver.Drives.FirstOrDefault(x => x.Key == key);
            if (d == null)
            {
                return string.Empty;
            }
            if (d.Fights.Count > 0)
            {
                return "Fights " + string.Join(", ", d.Fights.Select(f => DriveName(f.Key)))
                        + " over the same motion: leave one of them with no axis.";
            }
            // Only a problem's first mate key ties it to a drive, so a problem that names this
            // drive second is not shown here.
            var line = matesProblems.FirstOrDefault(p => p.MateKeys.Count > 0 && p.MateKeys[0] == key);
            if (line != null)
            {
                return line.Text;
            }
            return d.Moves.Count == 0 && IsDriven(d)
                    ? "It moves nothing: the joints and mates around it hold it. Check their axes." : string.Empty;
        }

        // A part can be moved by hand when no drive moves it.
        internal bool CanMovePart(string key)
        {
            // Reads the map built in Solved. Parts in a body never enter that map, so they count
            // as movable here.
            MateDriveInfo by;
            return !movedBy.TryGetValue(key, out by);
        }

        // A part's tab: its body, what moves it, or that it is ground.
        public string MovedByText(string partKey)
        {
            // The body is checked first, so a part in a body is described by its body even when a
            // drive moves it.
            var body = rig == null ? null : rig.BodyOf(partKey);
            if (body != null)
            {
                return "In the body " + body.Name + ".";
            }
            MateDriveInfo by;
            return movedBy.TryGetValue(partKey, out by)
                    ? "Moved by " + DriveName(by.Key) + "." : "Ground: no drive moves it.";
        }

        public string DriveName(Mate mate)
        {
            // A null mate gives a null key, and DriveName answers that with an empty string.
            return DriveName(mate == null ? null : mate.Key);
        }

        internal string BodyJointName(Guid jointId)
        {
            // Goes through the joint's drive key, so a body joint is named by the same rules as
            // any other drive.
            return DriveName(RigConstraints.JointKey(jointId));
        }

        // Makes a joint passive, or a follower of another joint, in one batch.
        internal void SetDriveMode(RigJoint joint, bool passive, Guid follows)
        {
            if (joint == null)
            {
                return;
            }

            // Both changes go between BeginBatch and EndBatch. A joint that follows another is
            // never passive, so passing true together with a followed joint still leaves Passive
            // false.
            BeginBatch();
            joint.FollowsJoint = follows;
            joint.Passive = passive && follows == Guid.Empty;
            EndBatch();
        }

        // The name of the drive a key names: the body a joint moves, the joint, the mate drive's name, or
        // the key itself when there is none.
        public string DriveName(string key)
        {
            // An empty key names nothing; with no rig the key itself is the only name there is.
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }
            if (rig == null)
            {
                return key;
            }
            // Joints are matched by their drive key rather than by Id, since the key is what the
            // drives carry.
            var joint = rig.Joints.FirstOrDefault(j => RigConstraints.JointKey(j.Id) == key);
            if (joint != null)
            {
                var body = rig.Body(joint.ChildBody);
                // The body's name is used only when the body has a name and this joint is the one
                // JointMoving returns for it; otherwise the joint's own name is used.
                return body != null && body.Name.Length > 0 && rig.JointMoving(body.Id) == joint
                        ? body.Name : joint.Name;
            }
            var mate = rig.MateDrive(key);
            // A mate drive's name is trimmed, and a blank name falls back to the key.
            return mate != null && mate.Name.Trim().Length > 0 ? mate.Name.Trim() : key;
        }

        // Counts a solve; every 30 solves the average time goes in SolveText.
        private void NoteSolve(double ms)
        {
            // The session totals keep growing, while the windowed count and time below are reset
            // every 30 solves.
            posesSolved++;
            posesSolvedMs += ms;

            solves++;
            solveMs += ms;
            if (solves < 30)
            {
                return;
            }
            // For example, 30 solves taking 45 ms in all give "1.5 ms a pose (the last 30)." in
            // the current culture.
            solveText = (solveMs / solves).ToString("0.0", CultureInfo.CurrentCulture)
                    + " ms a pose (the last " + solves + ").";
            solves = 0;
            solveMs = 0;
            RaisePropertyChanged("SolveText");
        }
        protected override void SelectedProjectChanged()
        {
            // The window's rig follows the project that is selected in the shared data service.
            AttachProject(dataService.SelectedProject);
        }

        protected override void SelectedShowChanged()
        {
            // The show works the same way: it follows the show selected in the data service.
            AttachShow(dataService.SelectedShow);
        }

        protected override void ModeChanged()
        {
            // A change of mode only marks the pose for a new solve; nothing is solved here.
            poseDirty = true;
        }

        private void DataService_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A change of create mode means the tracks must be redrawn; leaving edit drops the
                // take that was being edited.
                case "CreateMode":
                    tracksDirty = true;
                    break;
                case "InEdit":
                    if (!dataService.InEdit)
                    {
                        ClearEditedTake();
                    }
                    break;
            }
        }

        // Moves the window's handlers from the old project's rig to the new one's and starts the window
        // over for it.
        private void AttachProject(Project value)
        {
            // Every handler that the attach step below adds is removed again from the old rig and
            // from each of its items, so the old rig can no longer call into the window. The two
            // lists have to stay matched whenever a handler is added.
            if (rig != null)
            {
                rig.PropertyChanged -= Rig_PropertyChanged;
                rig.Bodies.CollectionChanged -= Bodies_CollectionChanged;
                rig.Joints.CollectionChanged -= Joints_CollectionChanged;
                rig.HiddenParts.CollectionChanged -= HiddenParts_CollectionChanged;
                rig.MateDrives.CollectionChanged -= MateDrives_CollectionChanged;
                rig.Cables.CollectionChanged -= Cables_CollectionChanged;
                rig.PartNames.CollectionChanged -= PartNames_CollectionChanged;
                rig.GroupNames.CollectionChanged -= GroupNames_CollectionChanged;
                rig.PartGroups.CollectionChanged -= PartGroups_CollectionChanged;
                rig.MateOverrides.CollectionChanged -= MateOverrides_CollectionChanged;
                foreach (var o in rig.MateOverrides)
                {
                    o.PropertyChanged -= MateOverride_PropertyChanged;
                }
                rig.Models.CollectionChanged -= Models_CollectionChanged;
                foreach (var part in rig.Models)
                {
                    part.PropertyChanged -= RigModel_PropertyChanged;
                }
                foreach (var group in rig.PartGroups)
                {
                    DetachPartGroup(group);
                }
                foreach (var body in rig.Bodies)
                {
                    DetachBody(body);
                }
                foreach (var joint in rig.Joints)
                {
                    joint.PropertyChanged -= Joint_PropertyChanged;
                }
                foreach (var drive in rig.MateDrives)
                {
                    drive.PropertyChanged -= MateDrive_PropertyChanged;
                }
                foreach (var cable in rig.Cables)
                {
                    cable.PropertyChanged -= Cable_PropertyChanged;
                }
            }
            if (project != null)
            {
                project.Axes.CollectionChanged -= Axes_CollectionChanged;
                project.Shows.CollectionChanged -= Shows_CollectionChanged;
            }
            // The rig is the project's ModelRig; with no project there is no rig, and every method
            // above treats a null rig as having nothing to report.
            project = value;
            rig = project == null ? null : project.ModelRig;
            // A drive left showing alone belongs to the rig it was chosen on.
            DropShowingOnly();
            RaisePropertyChanged("ShowsOnlySome");
            RaisePropertyChanged("ShowingOnlyText");
            // Hooks the same handlers as the detach step above, including those on the items
            // already in the rig; items added later are hooked by the collection handlers below.
            if (rig != null)
            {
                rig.PropertyChanged += Rig_PropertyChanged;
                rig.Bodies.CollectionChanged += Bodies_CollectionChanged;
                rig.Joints.CollectionChanged += Joints_CollectionChanged;
                rig.HiddenParts.CollectionChanged += HiddenParts_CollectionChanged;
                rig.MateDrives.CollectionChanged += MateDrives_CollectionChanged;
                rig.Cables.CollectionChanged += Cables_CollectionChanged;
                rig.PartNames.CollectionChanged += PartNames_CollectionChanged;
                rig.GroupNames.CollectionChanged += GroupNames_CollectionChanged;
                rig.PartGroups.CollectionChanged += PartGroups_CollectionChanged;
                rig.MateOverrides.CollectionChanged += MateOverrides_CollectionChanged;
                foreach (var o in rig.MateOverrides)
                {
                    o.PropertyChanged += MateOverride_PropertyChanged;
                }
                rig.Models.CollectionChanged += Models_CollectionChanged;
                foreach (var part in rig.Models)
                {
                    part.PropertyChanged += RigModel_PropertyChanged;
                }
                foreach (var group in rig.PartGroups)
                {
                    AttachPartGroup(group);
                }
                foreach (var body in rig.Bodies)
                {
                    AttachBody(body);
                }
                foreach (var joint in rig.Joints)
                {
                    joint.PropertyChanged += Joint_PropertyChanged;
                }
                foreach (var drive in rig.MateDrives)
                {
                    drive.PropertyChanged += MateDrive_PropertyChanged;
                }
                foreach (var cable in rig.Cables)
                {
                    cable.PropertyChanged += Cable_PropertyChanged;
                }
            }
            if (project != null)
            {
                project.Axes.CollectionChanged += Axes_CollectionChanged;
                project.Shows.CollectionChanged += Shows_CollectionChanged;
            }

            // A selection or a drag means nothing for another rig.
            EndPicking();
            EndJog();
            EndAxisJogs();
            EndMoving();

            // The remembered places are noted again for the new rig's models, and no part stays
            // clicked.
            NotePlaces();
            NoteClicked(null);

            RaisePropertyChanged("WindowTitle");

            // The undo history belongs to the old rig, so it is reset and then marked as settling.
            ResetUndo();
            undoSettling = true;
            shownFile = null;
            // The view this rig was saved with.
            camera = ModelSceneView.CameraOf(rig == null ? null : rig.View);
            // The camera comes from the view saved with the rig, or from a null view when there is
            // no rig.
            RaisePropertyChanged("Camera");

            // Everything below is state of the old rig's model and build, and it is set back to
            // its start.
            chosenIdentity = "ground";
            hangFrom = null;
            beforeBuild = null;
            placeOnLoad.Clear();
            guessUnits.Clear();
            guessFirst = false;
            modelProblems.Clear();
            joinedMeshes = null;
            lastPieces = null;
            firstRead = null;
            firstMates = null;
            buildText = string.Empty;
            expanded.Clear();
            collapsed.Clear();

            RefreshAxisChoices();
            RefreshBodyChoices();
            RefreshGroupChoices();
            RefreshShowChoices();
            // The window's own show starts as the project's first show, or null when the project
            // has none.
            WindowShow = ShowChoices.FirstOrDefault();
            // Raises every property that reads the rig, so bindings pick up the new one.
            foreach (string name in new[]
            {
                "Rig",
                "Units",
                "Up",
                "IsUpY",
                "IsUpZ",
                "ModelName",
                "LengthUnitText",
                "SizeText",
                "UnitsNote",
                "HasUnitsNote",
                "NewBodyText",
                "NewBodyWhere",
                "AddToText"
            })
            {
                RaisePropertyChanged(name);
            }
            NewBodyCommand.RaiseCanExecuteChanged();
            AddToBodyCommand.RaiseCanExecuteChanged();

            tracksDirty = true;

            // An active window loads the new rig's model at once; an inactive one only clears its
            // mates and scene.
            if (IsActive)
            {
                LoadModel();
                return;
            }
            SetMates(null, null, null);
            SetScene(null);
        }

        private void AttachShow(Show value)
        {
            // Setting the same show again does nothing, so it is not watched twice.
            if (show == value)
            {
                return;
            }
            show = value;
            WatchShows();
            // The tracks are marked dirty only when the window is not in the window state, because
            // then they read the selected show.
            if (!InWindow)
            {
                tracksDirty = true;
            }
        }

        // Watches the profiles of the selected show and of the window's own show.
        private void WatchShows()
        {
            // Unhooks everything first, so a show is never hooked twice, and Distinct hooks a show
            // just once when it is both the selected show and the window's own.
            UnwatchShows();
            foreach (var watch in new[] { show, windowShow }.Where(s => s != null).Distinct())
            {
                watch.Profiles.CollectionChanged += WatchedProfiles_CollectionChanged;
                watchedShows.Add(watch);
                foreach (var profile in watch.Profiles)
                {
                    profile.PropertyChanged += WatchedProfile_PropertyChanged;
                    watchedProfiles.Add(profile);
                }
            }
        }

        private void UnwatchShows()
        {
            // Removes exactly the shows and profiles that the last watch hooked, since the shows'
            // lists may have changed since then.
            foreach (var watch in watchedShows)
            {
                watch.Profiles.CollectionChanged -= WatchedProfiles_CollectionChanged;
            }
            foreach (var profile in watchedProfiles)
            {
                profile.PropertyChanged -= WatchedProfile_PropertyChanged;
            }
            watchedShows.Clear();
            watchedProfiles.Clear();
        }

        private void WatchedProfiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Watching again picks up the profiles that were added and drops those that were
            // removed, because each profile carries its own handler.
            WatchShows();
            tracksDirty = true;
        }

        private void WatchedProfile_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these profile properties change what the tracks draw; any other property leaves
            // them as they are.
            switch (e.PropertyName)
            {
                case "RecordedSample":
                case "Count":
                case "Interval":
                    tracksDirty = true;
                    break;
            }
        }

        // The window's own choice follows the project's shows as they appear and go.
        private void Shows_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshShowChoices();
            // The window's show is kept while it is still one of the project's shows; otherwise
            // the first show takes its place, or null when none are left.
            if (windowShow == null || !ShowChoices.Contains(windowShow))
            {
                WindowShow = ShowChoices.FirstOrDefault();
            }
        }

        // Every show of the project, in the project's order.
        private void RefreshShowChoices()
        {
            ShowChoices.Clear();
            if (project != null)
            {
                foreach (var take in project.Shows)
                {
                    ShowChoices.Add(take);
                }
            }
        }

        private void Rig_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A new model file or a new source of mates is loaded only while the window is active.
            if ((e.PropertyName == "ModelFile" || e.PropertyName == "MatesFrom") && IsActive)
            {
                LoadModel();
            }
            if (e.PropertyName == "Units" || e.PropertyName == "LengthUnit")
            {
                RaiseLengths();
            }
            if (e.PropertyName == "Up")
            {
                RaisePropertyChanged("Up");
                RaiseSize();
            }
            if (e.PropertyName == "UseMates")
            {
                MatesModeChanged();
            }
            // A units change made while unitsQuiet is set does not rejoin the models, and with no
            // models there is nothing to rejoin.
            if ((e.PropertyName == "LengthUnit" || e.PropertyName == "Up") && rig.Models.Count > 0
                    && !unitsQuiet)
            {
                // A model built already is joined in the length and the way up that made it, and has to be
                // joined in the new one.
                Rejoin();
            }
            if (e.PropertyName == "Lengths" || e.PropertyName == "ShowsInches")
            {
                RaiseLengths();
            }
            if (e.PropertyName == "FirstName")
            {
                RaiseModelNames();
            }
        }

        private void Models_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The handlers and the places map are kept in step with the models: a removed model
            // loses both, and an added one gets a handler and its current place.
            if (e.OldItems != null)
            {
                foreach (RigModel part in e.OldItems)
                {
                    part.PropertyChanged -= RigModel_PropertyChanged;
                    places.Remove(part);
                }
            }
            if (e.NewItems != null)
            {
                foreach (RigModel part in e.NewItems)
                {
                    part.PropertyChanged += RigModel_PropertyChanged;
                    places[part] = PlaceOf(part);
                }
            }
            // Any change to the models can change what the add and reload commands allow, and the
            // models are joined again afterwards.
            AddModelCommand.RaiseCanExecuteChanged();
            ReloadCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged("AddModelText");
            Rejoin();
        }

        private void RigModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var part = sender as RigModel;
            // While unitsQuiet is set, any change to a model is ignored: its place is not followed
            // and nothing is joined again.
            if (unitsQuiet)
            {
                return;
            }

            // A change to a place property updates the remembered place before the models are
            // joined again.
            if (part != null && IsPlaceName(e.PropertyName))
            {
                FollowPlace(part);
            }
            Rejoin();
        }

        private void Bodies_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removed bodies are detached before new ones are attached, so a body that is moved
            // within the list ends up hooked once.
            if (e.OldItems != null)
            {
                foreach (RigBody body in e.OldItems)
                {
                    DetachBody(body);
                }
            }
            if (e.NewItems != null)
            {
                foreach (RigBody body in e.NewItems)
                {
                    AttachBody(body);
                }
            }
            // A body change alters what the build contains, so the choices, the build and the pose
            // all follow it.
            RefreshBodyChoices();
            Rebuild();
            poseDirty = true;
        }

        private void AttachBody(RigBody b)
        {
            b.PropertyChanged += Body_PropertyChanged;
            b.Parts.CollectionChanged += BodyParts_CollectionChanged;
        }

        private void DetachBody(RigBody b)
        {
            b.PropertyChanged -= Body_PropertyChanged;
            b.Parts.CollectionChanged -= BodyParts_CollectionChanged;
        }

        private void Body_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a name change matters here; changes to a body's parts come through the parts
            // collection handler.
            if (e.PropertyName != "Name")
            {
                return;
            }
            // The dropdowns, and every name that may have been the body's own.
            RefreshBodyChoices();
            RefreshNodes();
        }

        private void BodyParts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A part going into or out of a body changes the build, so the build is redone, the
            // highlight is redrawn and the pose is solved again.
            Rebuild();
            Highlight();
            poseDirty = true;
        }

        private void Joints_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Joint handlers are kept in step with the list, and any change to it rebuilds the
            // rig.
            if (e.OldItems != null)
            {
                foreach (RigJoint j in e.OldItems)
                {
                    j.PropertyChanged -= Joint_PropertyChanged;
                }
            }
            if (e.NewItems != null)
            {
                foreach (RigJoint j in e.NewItems)
                {
                    j.PropertyChanged += Joint_PropertyChanged;
                }
            }
            Rebuild();
            poseDirty = true;
        }

        private void Joint_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any change to a joint means the pose must be solved again, even when nothing is
            // rebuilt.
            poseDirty = true;
            var joint = (RigJoint)sender;
            // A change to how the joint is driven ends a jog on it.
            if (DriveMapping.Contains(e.PropertyName) && IsJogging(RigConstraints.JointKey(joint.Id)))
            {
                EndJog();
            }
            // A change to the joint's shape rebuilds the rig; a change to Offset does so only for
            // a following joint. Any other change only refreshes the nodes.
            if (JointShape.Contains(e.PropertyName) || (e.PropertyName == "Offset" && joint.IsFollowing))
            {
                Rebuild();
                return;
            }
            RefreshNodes();
        }

        // A part's name changed: the tree, the part nodes and the flat list follow it.
        private void PartNames_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshNodes();
            // Each part node is refreshed on its own, beyond the refresh of the tree, so its name
            // follows the rig's part names.
            foreach (var part in nodes.Values.OfType<PartNode>())
            {
                part.Refresh();
            }
            // The flat list is rebuilt only while it is being shown; otherwise it is left as it
            // is.
            if (PartsFlat)
            {
                RebuildPartList();
            }
            RaiseClicked();
        }
    }
}
