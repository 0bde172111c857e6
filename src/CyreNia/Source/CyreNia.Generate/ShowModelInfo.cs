using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Media3D;
using CyreNia.Model;

namespace CyreNia.Generate
{
    /// <summary>
    /// What the show writer needs to make a move mean what something really does:  how far each axis
    /// really travels on the model, how the model hangs, and what the model says each axis means.
    /// </summary>
    public sealed class ShowModelInfo
    {
        /// <summary>
        /// Every number in the text and in Key is formatted with this culture, so the decimal point
        /// is always "." and Num's trimming can rely on it.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// travel is each axis's reached low and high, keyed by its id; section is the text describing
        /// the model; meanings is what the model says each axis means, keyed the same way.
        /// </summary>
        public ShowModelInfo(IDictionary<Guid, Tuple<double, double>> travel, string section,
                             IDictionary<Guid, string> meanings = null)
        {
            // A missing dictionary becomes an empty one, so Key, TravelOf and MeaningOf never meet
            // null.
            Travel = travel ?? new Dictionary<Guid, Tuple<double, double>>();
            Section = section;
            ModelMeanings = meanings ?? new Dictionary<Guid, string>();
        }

        /// <summary>
        /// At most this many part names are listed for a body; the rest are only counted.
        /// </summary>
        public const int PartsShown = 5;

        /// <summary>What the model says each of its axes means, keyed the same way as Travel.</summary>
        public IDictionary<Guid, string> ModelMeanings { get; private set; }

        /// <summary>What the model says the axis means, or &quot;&quot; when it says nothing.</summary>
        public string MeaningOf(Guid axisId)
        {
            string m;
            return ModelMeanings.TryGetValue(axisId, out m) ? m : string.Empty;
        }

        public IDictionary<Guid, Tuple<double, double>> Travel { get; private set; }

        /// <summary>The text describing the model, its rig and how it moves.</summary>
        public string Section { get; private set; }

        /// <summary>
        /// Everything the model claims or says about itself, reduced to one string so a change in any
        /// of it can be told.
        /// </summary>
        public string Key
        {
            get
            {
                // Entries are ordered by id, so the dictionaries' enumeration order cannot change
                // Key. "R" writes each double so that it reads back to the same value, so even a
                // tiny change in travel changes Key.
                return string.Join("\n", Section,
                    string.Join("\n", Travel.OrderBy(t => t.Key)
                                .Select(t => string.Format(Inv, "{0} {1:R} {2:R}",
                                    t.Key, t.Value.Item1, t.Value.Item2))),
                    string.Join("\n", ModelMeanings.OrderBy(m => m.Key)
                                .Select(m => m.Key.ToString() + " " + m.Value)));
            }
        }

        /// <summary>The low-and-high travel for the given axis id, or null when unknown.</summary>
        public Tuple<double, double> TravelOf(Guid axisId)
        {
            Tuple<double, double> t;
            return Travel.TryGetValue(axisId, out t) ? t : null;
        }

        /// <summary>
        /// Gathers each axis's travel from the rig check, and the text describing the model: its size
        /// and up direction, what the check found, its bodies and what they hang from, the parts the
        /// mates move, and what each axis means.
        /// </summary>
        public static ShowModelInfo Build(ModelRig rig, IList<ModelBuilder.AxisInfo> axes,
                                          ModelBuilder.RigCheckResult check, string modelName,
                                          ModelUp up, ModelScene scene, double mmPerUnit)
        {
            var travel = new Dictionary<Guid, Tuple<double, double>>();
            // Only motions that are limited and actually move give a travel. The axis is found by
            // name: the first axis with that name wins, a motion with no matching axis is skipped,
            // and a later motion for the same axis overwrites an earlier one.
            foreach (var m in check.Motions.Where(x => x.Limited && x.Moves))
            {
                var axis = axes.FirstOrDefault(a => a.Name == m.Axis);
                if (axis != null) travel[axis.Id] = Tuple.Create(m.ReachedLow, m.ReachedHigh);
            }

            // Without a scene the bounds stay empty and the size is left out of the first line.
            Rect3D bounds = scene != null ? scene.Bounds : Rect3D.Empty;
            var lines = new List<string>
            {
                string.Format(Inv, "Model: {0}, {1} up{2}. The axes drive its joints. Where they have limits, an axis's default range above is its travel on the model, and the model stops at its ends.",
                    modelName, up == ModelUp.Z ? "Z" : "Y",
                    bounds.IsEmpty ? string.Empty : string.Format(Inv, ", {0} x {1} x {2} mm",
                        Num(bounds.SizeX * mmPerUnit, 0), Num(bounds.SizeY * mmPerUnit, 0), Num(bounds.SizeZ * mmPerUnit, 0))),
                ""
            };
            // The rig check's text is taken line by line, and lines starting with "Contours'
            // check" are dropped, compared ordinally.
            lines.AddRange(
                ModelBuilder.ModelBuilderPrompt.RigDoes(check, true, "the current rig")
                            .Split('\n')
                            .Where(l => !l.StartsWith("Contours' check", System.StringComparison.Ordinal)));

            if (rig.Bodies.Count > 0)
            {
                lines.Add("");
                lines.Add("Bodies (what each hangs from; the middle of its parts, mm, in the model's frame; its parts):");
                foreach (var b in rig.Bodies)
                {
                    // The body's own joint says what the body hangs from; where that is not given,
                    // the ground.
                    var own = rig.JointMoving(b.Id);
                    // A parent id that names no body in the rig also reads as "the ground".
                    string under = own != null && own.ParentBody != Guid.Empty
                        ? rig.Bodies.Where(x => x.Id == own.ParentBody).Select(x => x.Name).FirstOrDefault() ?? "the ground"
                        : "the ground";
                    var these = scene != null
                        ? scene.Parts.Where(p => b.Parts.Contains(p.Key)).ToList()
                        : new List<ModelPart>();
                    if (these.Count == 0)
                    {
                        lines.Add(string.Format(Inv, "- {0}: on {1}; no parts", b.Name, under));
                        continue;
                    }
                    // Rect3D is a struct and Union changes it in place. Parts with empty bounds
                    // are skipped, and if all of them are empty the middle is left out.
                    Rect3D all = Rect3D.Empty;
                    foreach (var p in these.Where(p => !p.Bounds.IsEmpty)) all.Union(p.Bounds);
                    // With 8 parts, the first 5 names are listed, then ", and 3 more".
                    string tail = string.Join(", ", these.Take(PartsShown).Select(p => p.Name))
                        + (these.Count > PartsShown ? string.Format(Inv, ", and {0} more", these.Count - PartsShown) : "");
                    // The middle on each axis is start plus half the size, scaled to mm. For
                    // example, X = 2, SizeX = 4 and mmPerUnit = 10 give 40.
                    string where = all.IsEmpty ? string.Empty
                        : string.Format(Inv, "middle ({0}, {1}, {2}); ",
                            Num((all.X + all.SizeX / 2) * mmPerUnit, 1),
                            Num((all.Y + all.SizeY / 2) * mmPerUnit, 1),
                            Num((all.Z + all.SizeZ / 2) * mmPerUnit, 1));
                    lines.Add(string.Format(Inv, "- {0}: on {1}; {2}{3}", b.Name, under, where, tail));
                }
            }

            // The key is the body plus its part keys sorted ordinally. A body moving the same
            // parts under several axes is therefore listed once, with all those axes, whatever
            // order the parts came in.
            var moverList = check.Motions
                    .SelectMany(m => m.Bodies.Where(b => b.Parts.Count > 0)
                        .Select(b => new { m.Axis, Motion = b }))
                    .GroupBy(x => x.Motion.Body + "\n" + string.Join("\n",
                        x.Motion.Parts.OrderBy(k => k, System.StringComparer.Ordinal)))
                    .ToList();
            if (moverList.Count > 0)
            {
                lines.Add("");
                lines.Add("Parts the assembly's mates move (the axes that move them; the middle of the parts, mm, in the model's frame):");
                foreach (var g in moverList)
                {
                    // Every entry in the group has the same body and part set, so the first stands
                    // for all of them.
                    var first = g.First().Motion;
                    Rect3D all = Rect3D.Empty;
                    if (scene != null)
                        foreach (var p in scene.Parts.Where(p => first.Parts.Contains(p.Key) && !p.Bounds.IsEmpty))
                            all.Union(p.Bounds);
                    string where = all.IsEmpty ? string.Empty
                        : string.Format(Inv, "; middle ({0}, {1}, {2})",
                            Num((all.X + all.SizeX / 2) * mmPerUnit, 1),
                            Num((all.Y + all.SizeY / 2) * mmPerUnit, 1),
                            Num((all.Z + all.SizeZ / 2) * mmPerUnit, 1));
                    lines.Add(string.Format(Inv, "- {0}: by {1}{2}", first.Body,
                        string.Join(", ", g.Select(x => x.Axis).Distinct()), where));
                }
            }

            // What the model said each axis means, keyed as Travel is.
            var meanings = new Dictionary<Guid, string>();
            // Only non-empty meanings are stored, so MeaningOf gives "" for the rest.
            foreach (var a in axes) { var t = ModelMeaningOf(rig, a.Id); if (t.Length > 0) meanings[a.Id] = t; }
            return new ShowModelInfo(travel, string.Join("\n", lines), meanings);
        }

        /// <summary>
        /// What the model's rig says an axis means: the meanings of the driven joints on that axis
        /// and, where mates are used, of the mate drives on it, each once, joined with &quot;; &quot;.
        /// </summary>
        public static string ModelMeaningOf(ModelRig rig, Guid axisId)
        {
            // A null rig or an empty id gives "" rather than an error.
            if (rig == null || axisId == Guid.Empty) return string.Empty;
            // Passive and following joints are left out, and mate drives count only when the rig
            // uses mates. Empty meanings are dropped, and Distinct keeps each text once, in the
            // order it first appears.
            var says = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(
                System.Linq.Enumerable.Concat(
                    rig.Joints.Where(j => !j.IsPassive && !j.IsFollowing
                                && j.DriveAxes().Contains(axisId)).Select(j => j.Meaning),
                    rig.UseMates ? rig.MateDrives.Where(d => d.DriveAxes().Contains(axisId))
                        .Select(d => d.Meaning) : System.Linq.Enumerable.Empty<string>()),
                m => m.Length > 0)));
            return string.Join("; ", says);
        }

        // The given number of decimals, "-0" read as 0, and no point with nothing after it.
        private static string Num(double x, int decimals)
        {
            // "F" rounds. For example, 12.50 with 2 decimals gives "12.5", 3.0 with 1 gives "3",
            // and -0.04 with 1 gives "-0.0", which becomes "0".
            string s = x.ToString("F" + decimals.ToString(), Inv);
            // Zeros are trimmed only after a point; without that check, "100" would become "1".
            if (s.Contains(".")) s = s.TrimEnd('0').TrimEnd('.');
            return s == "-0" ? "0" : s;
        }
    }

    /// <summary>
    /// Remembers the ONE background information task for the model, the state it was started
    /// from, and the result.  It is started once however many times it is asked for while the
    /// state stays the same, and started again when the state changes or the task failed or was
    /// canceled.  The fetch is injected so the view model stays testable without the walk behind it.
    /// </summary>
    public sealed class ShowModelSource
    {
        private readonly System.Func<object> state;
        private readonly System.Func<Task<ShowModelInfo>> make;
        private object madeFrom;
        private Task<ShowModelInfo> made;

        /// <summary>state returns the current state to compare against; make returns the task.</summary>
        public ShowModelSource(System.Func<object> state, System.Func<Task<ShowModelInfo>> make)
        {
            if (state == null) throw new System.ArgumentNullException("state");
            if (make == null) throw new System.ArgumentNullException("make");
            this.state = state;
            this.make = make;
        }

        /// <summary>The information task for the current state; started once and kept until the state moves.</summary>
        public System.Threading.Tasks.Task<ShowModelInfo> Get()
        {
            object now = state();
            // A task still running is handed out again, not restarted. Equals dispatches to the
            // state's own Equals override.
            if (made != null && !made.IsFaulted && !made.IsCanceled && Equals(now, madeFrom))
                return made;
            madeFrom = now;
            // A null from make becomes a finished task with a null result, so callers always get a
            // task to await.
            made = make() ?? System.Threading.Tasks.Task.FromResult<ShowModelInfo>(null);
            return made;
        }
    }

    /// <summary>
    /// Whether the fetched information still describes the model: the same project (an
    /// untitled one has none, so two project-less states match), the same loaded model, the same
    /// axes with their names, units and descriptions, and the same rig.
    /// </summary>
    public sealed class ShowModelState : System.IEquatable<ShowModelState>
    {
        private readonly CyreNia.Model.Project project;
        private readonly ModelRigMemento rig;
        private readonly string axes;
        private readonly object model;

        /// <summary>model is the project's loaded 3D model.</summary>
        public ShowModelState(CyreNia.Model.Project project, object model = null)
        {
            this.project = project;
            this.model = model;
            // Without a project, rig and axes stay null, and Equals never reads them.
            if (project == null) return;
            rig = new CyreNia.Model.ModelRigMemento(project.ModelRig);
            // The axes' names, units and descriptions go into the text, so a change to any of them
            // makes the fetched information stale.
            axes = string.Join("\n", project.Axes.Select(a => a.Id + "\t" + a.Name + "\t"
                + (a.AxisProperties != null ? a.AxisProperties.UnitName : "") + "\t" + a.Description));
        }

        public bool Equals(ShowModelState other)
        {
            // Projects match only as the same object; an equal-looking but different Project never
            // matches.
            if (other == null || !ReferenceEquals(project, other.project)) return false;
            if (project == null) return true;
            return ReferenceEquals(model, other.model) && axes == other.axes && rig.Equals(other.rig);
        }

        public override bool Equals(object obj) { return Equals(obj as ShowModelState); }
        public override int GetHashCode()
        {
            // States that are equal have the same axes text, so this hash agrees with Equals.
            return project == null ? 0 : (axes ?? "").GetHashCode();
        }
    }
}
