using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Media3D;

namespace CyreNia
{
    /// <summary>
    /// The mates that have come in from SolidWorks: the components that were meant to be solved,
    /// and the constraints between them that could be put in Contours's terms.
    /// </summary>
    public sealed class MateSet
    {
        /// <summary>Millimetres to a metre: the file is in metres, Contours works in millimetres.</summary>
        private const double Mm = 1000.0;

        /// <summary><c>swMateLOCK</c>: the two parts are held as one.</summary>
        internal const int LockType = 16;

        /// <summary><c>swMateCOORDINATE</c>: the two parts' frames are held together, so they move as one.</summary>
        internal const int CoordinateType = 20;

        private const string FaceReason =
            "A side is on a part that isn't in the assembly (SolidWorks shows it as (Face) and doesn't solve it).";

        /// <summary>
        /// Lookups shared by Weld and Build. Index maps a part's name to its place in Set.Parts.
        /// Frames does the same for a flexible subassembly's frame. ByName holds the first
        /// component of each name.
        /// </summary>
        private sealed class BuildContext
        {
            public MateSet Set;
            public Dictionary<string, int> Index;
            public Dictionary<string, MatesComponent> ByName;
            public Dictionary<string, RigidSubassembly> Rigid;
            public Dictionary<string, int> Frames;
        }

        /// <summary>
        /// KindOf compares reasons against these exact strings to call a mate not solved rather
        /// than not handled. Any other reason, including one built with a name in it, counts as not
        /// handled.
        /// </summary>
        private const string SuppressedReason = "Suppressed in SolidWorks.";
        /// <summary>
        /// Weld and Build append " (error n)." to this, so KindOf matches it by prefix and it
        /// carries no full stop of its own.
        /// </summary>
        private const string BrokenReason = "Broken in SolidWorks";
        private const string BothAssemblyReason = "Both sides are the assembly's own.";
        private const string BothOnePartReason = "Both sides are on one part.";

        private MateSet()
        {
            Parts = new List<MatePart>();
            Mates = new List<Mate>();
            LeftOut = new List<LeftOutMate>();
            Paths = new List<MatePath>();
            Rigid = new List<RigidSubassembly>();
            Welds = new List<MateWeld>();
        }

        /// <summary>The components, in the transform the file gave them.</summary>
        public IList<MatePart> Parts { get; private set; }

        public IList<Mate> Mates { get; private set; }
        public IList<LeftOutMate> LeftOut { get; private set; }

        /// <summary>Subassemblies SolidWorks solves as one piece, with how many parts and mates they hold.</summary>
        public IList<RigidSubassembly> Rigid { get; private set; }

        /// <summary>Lock and coordinate mates: two parts held together as one body, nothing to drive.</summary>
        public IList<MateWeld> Welds { get; private set; }

        /// <summary>Paths the macro recorded, each a 3D polyline on one of the parts.</summary>
        public IList<MatePath> Paths { get; private set; }

        /// <summary>Where in the assembly's tree the macro was started. May be absent.</summary>
        public string Exported { get; private set; }

        /// <summary>Which SolidWorks wrote the file.</summary>
        public string SolidWorks { get; private set; }

        /// <summary>The mates that drive something -- the ones you can move from a paused run.</summary>
        public IEnumerable<Mate> Limits => Mates.Where(m => m.IsLimit);

        /// <summary>
        /// Where a part named in the file sits, or -1 if there is none.
        /// </summary>
        public int PartIndex(string name)
        {
            // The first part with the name wins. From keeps names unique, but a set joined from
            // several exports need not.
            for (int i = 0; i < Parts.Count; i++)
                if (Parts[i].Name == name) return i;
            return -1;
        }

        /// <summary>
        /// Null when no mate has the key. Keys are the mate's name, or "In/Name" for a mate inside
        /// a subassembly.
        /// </summary>
        public Mate Find(string key)
        {
            return Mates.FirstOrDefault(m => m.Key == key);
        }

        /// <summary>
        /// A set of the given parts and mates, carrying over the rest from <paramref name="from"/>;
        /// its welds only when the parts are the same list.
        /// </summary>
        internal static MateSet Of(IEnumerable<MatePart> parts,
                                   IEnumerable<Mate> mates,
                                   MateSet from)
        {
            // With no set to carry over from, only the given parts and mates are kept.
            var set = new MateSet
            {
                Exported = from == null ? null : from.Exported,
                SolidWorks = from == null ? null : from.SolidWorks
            };
            foreach (MatePart part in parts) set.Parts.Add(part);
            foreach (Mate mate in mates) set.Mates.Add(mate);
            if (from != null)
            {
                foreach (LeftOutMate left in from.LeftOut) set.LeftOut.Add(left);
                foreach (MatePath path in from.Paths) set.Paths.Add(path);
                foreach (RigidSubassembly r in from.Rigid) set.Rigid.Add(r);
                // Welds hold positions in Parts, so they carry over only when the very same list
                // is kept. An equal but separate list, or a filtered one, drops them, since the
                // positions could point at other parts.
                if (ReferenceEquals(parts, from.Parts))
                    foreach (MateWeld weld in from.Welds) set.Welds.Add(weld);
            }
            return set;
        }

        /// <summary>
        /// A set put together from parts, mates, paths, rigid subassemblies and welds already
        /// gathered, such as several exports joined into one.
        /// </summary>
        internal static MateSet Joined(IEnumerable<MatePart> parts,
                                       IEnumerable<Mate> mates,
                                       IEnumerable<LeftOutMate> leftOut,
                                       IEnumerable<MatePath> paths,
                                       string exported,
                                       string solidWorks,
                                       IEnumerable<RigidSubassembly> rigid = null,
                                       IEnumerable<MateWeld> welds = null)
        {
            // Only rigid and welds may be null. A null in any other sequence throws at its
            // foreach.
            var set = new MateSet { Exported = exported, SolidWorks = solidWorks };
            foreach (MatePart part in parts) set.Parts.Add(part);
            foreach (Mate mate in mates) set.Mates.Add(mate);
            foreach (LeftOutMate left in leftOut) set.LeftOut.Add(left);
            foreach (MatePath path in paths) set.Paths.Add(path);
            foreach (RigidSubassembly r in rigid ?? Enumerable.Empty<RigidSubassembly>()) set.Rigid.Add(r);
            foreach (MateWeld weld in welds ?? Enumerable.Empty<MateWeld>()) set.Welds.Add(weld);
            return set;
        }

        /// <summary>
        /// A weld with every part it touches shifted by <paramref name="offset"/> in a joined set.
        /// </summary>
        internal static MateWeld Offset(MateWeld w, string key, int offset)
        {
            // A negative side is the assembly and stays as it is. For example, A=3 and B=-1 with
            // offset 10 give 13 and -1.
            return new MateWeld(key, w.Feature, w.A < 0 ? w.A : w.A + offset, w.B < 0 ? w.B : w.B + offset);
        }

        internal static RigidSubassembly Renamed(RigidSubassembly r, string name)
        {
            // The part and mate counts and Fixed are kept; only the name changes.
            return new RigidSubassembly(name, r.Fixed) { Parts = r.Parts, MatesInside = r.MatesInside };
        }

        /// <summary>
        /// Builds a mate set from an import, reporting which mates were left out and why.
        /// </summary>
        public static MateSet From(MatesDocument doc)
        {
            var set = new MateSet { Exported = doc.Exported, SolidWorks = doc.SolidWorks };
            // Later components with a name already seen can't be reached through this map, and
            // nameless ones are left out.
            var byName = doc.Components.Where(c => !string.IsNullOrEmpty(c.Name))
                                       .GroupBy(c => c.Name)
                                       .ToDictionary(g => g.Key, g => g.First());
            var index = new Dictionary<string, int>();
            var rigidByName = new Dictionary<string, RigidSubassembly>();
            // First pass: parts only, so part positions come before any frame's.
            foreach (MatesComponent c in doc.Components)
            {
                // A transform needs twelve numbers: nine for the rotation and three for the place.
                // A repeated name keeps only its first part.
                if (c.Subassembly || c.Suppressed || c.Transform == null || c.Transform.Length < 12
                    || string.IsNullOrEmpty(c.Name) || index.ContainsKey(c.Name)) continue;
                // A part in a suppressed subassembly is skipped even when it isn't suppressed
                // itself.
                if (Suppressed(c, byName)) continue;

                PartPose exported = PoseOf(c.Transform);
                var centre = new Vector3D();
                if (c.Box != null && c.Box.Length >= 6)
                {
                    // The box is in metres in the assembly's axes. Its middle is carried into the
                    // part's own axes. For example, corners (0,0,0) and (0.2,0,0) give a middle of
                    // (100,0,0) mm, so with T=(100,0,0) and no turn the centre is the origin.
                    var cornerA = new Vector3D(c.Box[0], c.Box[1], c.Box[2]) * 1000;
                    var cornerB = new Vector3D(c.Box[3], c.Box[4], c.Box[5]) * 1000;
                    centre = exported.R.ApplyTransposed((cornerA + cornerB) / 2 - exported.T);
                }
                // A part in a rigid subassembly is counted against the outermost one. That
                // subassembly is listed the first time one of its parts is met.
                MatesComponent rigid = OutermostRigid(Parent(c, byName), byName);
                if (rigid != null)
                {
                    RigidSubassembly r;
                    if (!rigidByName.TryGetValue(rigid.Name, out r))
                    {
                        rigidByName[rigid.Name] = r = new RigidSubassembly(rigid.Name, Grounded(rigid, byName));
                        set.Rigid.Add(r);
                    }
                    r.Parts++;
                }

                // Taken before Add, so it is the new part's position.
                index[c.Name] = set.Parts.Count;
                set.Parts.Add(new MatePart
                {
                    Name = c.Name,
                    File = c.File,
                    Ground = Grounded(c, byName) || (rigid != null && Grounded(rigid, byName)),
                    Visible = c.Visible != 0,
                    Exported = exported,
                    Centre = centre,
                    Rigid = rigid == null ? null : rigid.Name
                });
            }

            // Second pass: frames go after every part, so the part positions in index stay as they
            // are.
            var frames = new Dictionary<string, int>();
            var wanted = FramesWanted(doc, byName);
            foreach (MatesComponent c in doc.Components)
            {
                // FramesWanted leaves out rigid and suppressed subassemblies, so a frame is ground
                // only by its own chain.
                if (!wanted.Contains(c.Name) || frames.ContainsKey(c.Name)
                    || c.Transform == null || c.Transform.Length < 12) continue;
                PartPose exported = PoseOf(c.Transform);
                var centre = new Vector3D();
                if (c.Box != null && c.Box.Length >= 6)
                {
                    var cornerA = new Vector3D(c.Box[0], c.Box[1], c.Box[2]) * 1000;
                    var cornerB = new Vector3D(c.Box[3], c.Box[4], c.Box[5]) * 1000;
                    centre = exported.R.ApplyTransposed((cornerA + cornerB) / 2 - exported.T);
                }
                frames[c.Name] = set.Parts.Count;
                set.Parts.Add(new MatePart
                {
                    Name = c.Name,
                    File = c.File,
                    Ground = Grounded(c, byName),
                    Visible = false,
                    Exported = exported,
                    Centre = centre,
                    IsFrame = true
                });
            }

            // Built after both passes, so Build and Weld see every frame.
            var ctx = new BuildContext { Set = set, Index = index, ByName = byName, Rigid = rigidByName, Frames = frames };
            foreach (MatesMate m in doc.Mates)
            {
                // The prefix keeps apart mates of one name in different subassemblies.
                string key = string.IsNullOrEmpty(m.In) ? m.Name : m.In + "/" + m.Name;
                MatesComponent inner;
                // Mates inside a rigid subassembly aren't built, only counted. A limit mate there
                // is reported so it can be made drivable. If none of that subassembly's parts were
                // kept, the mate is dropped uncounted.
                MatesComponent rigid = !string.IsNullOrEmpty(m.In) && byName.TryGetValue(m.In, out inner)
                    ? OutermostRigid(inner, byName) : null;
                if (rigid != null)
                {
                    RigidSubassembly r;
                    if (rigidByName.TryGetValue(rigid.Name, out r))
                    {
                        r.MatesInside++;
                        if (IsLimitMate(m) && !m.Suppressed)
                            set.LeftOut.Add(new LeftOutMate(key, m.Feature,
                                "Inside " + rigid.Name + ", which SolidWorks solves as one piece: make it flexible in SolidWorks to drive this.",
                                LeftOutKind.InsideRigid, PartsOf(m)));
                    }
                    continue;
                }
                // Lock and coordinate mates become welds, never drivable mates.
                if (m.Type == LockType || m.Type == CoordinateType)
                {
                    string whyNot;
                    MateWeld weld = Weld(ctx, m, key, out whyNot);
                    if (weld == null) set.LeftOut.Add(new LeftOutMate(key, m.Feature, whyNot, KindOf(whyNot), PartsOf(m)));
                    else set.Welds.Add(weld);
                    continue;
                }
                string why;
                Mate mate = Build(ctx, m, key, out why);
                if (mate == null) set.LeftOut.Add(new LeftOutMate(key, m.Feature, why, KindOf(why), PartsOf(m)));
                else set.Mates.Add(mate);
            }

            // Paths is null only when the document didn't come through MatesFile.Read.
            foreach (MatesPath path in doc.Paths ?? new List<MatesPath>())
            {
                MatePath p = PathOf(path);
                if (p != null) set.Paths.Add(p);
            }
            return set;
        }

        private static MatePath PathOf(MatesPath p)
        {
            if (p == null || string.IsNullOrEmpty(p.Component) || p.Points == null) return null;
            // A point needs three finite numbers; any further numbers are ignored.
            var pts = p.Points.Where(xyz => xyz != null && xyz.Length >= 3 && xyz.Take(3).All(v => !double.IsNaN(v) && !double.IsInfinity(v)))
                              .Select(xyz => new Point3D(xyz[0] * Mm, xyz[1] * Mm, xyz[2] * Mm))
                              .ToList();
            // Fewer than two usable points make no polyline, and the path is dropped without a
            // reason.
            if (pts.Count < 2) return null;
            // An absent, zero, negative, NaN or infinite radius becomes 0.
            double r = (p.Radius.HasValue && p.Radius.Value > 0 && !double.IsInfinity(p.Radius.Value)) ? p.Radius.Value * Mm : 0.0;
            return new MatePath(p.Component, p.Feature ?? string.Empty, r, p.Closed, pts);
        }

        private static bool HasFaceSide(MatesMate m)
        {
            // Build and FramesWanted test the same three selection values, so the three places
            // must change together.
            return m.Entities != null && m.Entities.Any(e => e.Found == "assembly"
                                                            && (e.Selection == 1 || e.Selection == 2 || e.Selection == 3));
        }

        private static LeftOutKind KindOf(string reason)
        {
            // A null reason counts as not handled.
            reason = reason ?? string.Empty;
            bool unsolved = reason == FaceReason
                            || reason == SuppressedReason
                            || reason.StartsWith(BrokenReason, StringComparison.Ordinal)
                            || reason == BothAssemblyReason
                            || reason == BothOnePartReason;
            return unsolved ? LeftOutKind.NotSolved : LeftOutKind.NotHandled;
        }

        private static IEnumerable<string> PartsOf(MatesMate m)
        {
            // Each component once, nameless sides left out. The list is read when the result is
            // enumerated.
            return (m.Entities ?? new List<MatesEntity>()).Select(e => e.Component)
                                                          .Where(c => !string.IsNullOrEmpty(c))
                                                          .Distinct();
        }

        /// <summary>
        /// The flexible subassemblies a mate side lies on: those a side names, and those whose own
        /// plane or axis a side inside them uses. Each is drawn as a frame the mates can ride on.
        /// </summary>
        private static HashSet<string> FramesWanted(MatesDocument doc, Dictionary<string, MatesComponent> byName)
        {
            var wanted = new HashSet<string>();

            // Only a subassembly that is neither suppressed, nor in a suppressed one, nor in a
            // rigid one gets a frame.
            Func<string, bool> takeIn = name =>
            {
                MatesComponent c;
                return !string.IsNullOrEmpty(name)
                    && byName.TryGetValue(name, out c) && c.Subassembly && !c.Suppressed
                    && !Suppressed(c, byName)
                    && OutermostRigid(c, byName) == null;
            };

            foreach (MatesMate m in doc.Mates ?? new List<MatesMate>())
            {
                // A suppressed mate never asks for a frame.
                if (m.Suppressed || m.Entities == null) continue;
                foreach (MatesEntity e in m.Entities)
                {
                    // A side on the assembly, or on no component, is the enclosing subassembly's
                    // own plane or axis, unless it is a face selection.
                    if (e.Found == "assembly" || string.IsNullOrEmpty(e.Component))
                    {
                        if (e.Selection != 1 && e.Selection != 2 && e.Selection != 3 && takeIn(m.In))
                            wanted.Add(m.In);
                        continue;
                    }
                    if (takeIn(e.Component)) wanted.Add(e.Component);
                }
            }
            return wanted;
        }

        /// <summary>
        /// Whether this is a distance or angle mate whose feature is named as a limit.
        /// </summary>
        private static bool IsLimitMate(MatesMate m)
        {
            // The name test ignores case, so "limit" and "LIMIT" count too.
            return (m.Type == 5 || m.Type == 6)
                && (m.Feature ?? string.Empty).IndexOf("Limit", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The subassembly SolidWorks solves whole, if <paramref name="c"/> is one or is inside
        /// one: the outermost ancestor marked solving=0.
        /// </summary>
        private static MatesComponent OutermostRigid(MatesComponent c, Dictionary<string, MatesComponent> byName)
        {
            MatesComponent rigid = null;
            // The walk goes to the top and keeps the last match, so the outermost wins: rigid A
            // holding rigid B gives A for any part in B.
            for (MatesComponent p = c; p != null; p = Parent(p, byName))
                if (p.Subassembly && !p.Suppressed && p.Solving == 0) rigid = p;
            return rigid;
        }

        /// <summary>The first part that belongs to a rigid subassembly, or -1 if no part of it is in the set.</summary>
        private static int FirstPartOf(BuildContext c, string rigid)
        {
            // Parts keep the file's order, so this is the first such part the file lists.
            for (int i = 0; i < c.Set.Parts.Count; i++)
                if (c.Set.Parts[i].Rigid == rigid) return i;
            return -1;
        }

        /// <summary>
        /// Carries a side that lies on a subassembly onto what stands for it: a flexible
        /// subassembly's frame, or the first part of a rigid one, through the subassembly's place.
        /// </summary>
        private static bool OnSubassembly(BuildContext c, MatesComponent sub, MatesEntity e,
                                          Vector3D p, Vector3D d, MateSide side,
                                          out Rotation3 toPart, out string reason)
        {
            reason = null;
            toPart = Rotation3.Identity;

            MatesComponent rigid = OutermostRigid(sub, c.ByName);
            int at = rigid == null ? -1 : FirstPartOf(c, rigid.Name);
            if (rigid == null)
            {
                // A flexible subassembly: the side rides on its frame.
                int frame;
                if (!c.Frames.TryGetValue(sub.Name, out frame)
                    || e.ComponentTransform == null || e.ComponentTransform.Length < 12)
                {
                    reason = "A side is the flexible subassembly " + sub.Name
                             + "'s own plane or axis, whose place isn't in the file.";
                    return false;
                }
                PartPose exp = PoseOf(e.ComponentTransform);
                side.Part = frame;
                // Into the frame's own axes: the place by R transposed after taking off T, the
                // direction by R transposed alone.
                side.Point = exp.R.ApplyTransposed(p - exp.T);
                side.Direction = exp.R.ApplyTransposed(d);
                toPart = exp.R.Transposed();
                return true;
            }
            // at is negative when none of the rigid subassembly's parts were kept.
            if (at < 0 || sub.Transform == null || sub.Transform.Length < 12
                || e.ComponentTransform == null || e.ComponentTransform.Length < 12)
            {
                reason = "A side is on " + sub.Name + ", whose place isn't in the file.";
                return false;
            }

            PartPose inAssembly = PoseOf(e.ComponentTransform);
            PartPose subExported = PoseOf(sub.Transform);
            PartPose here = c.Set.Parts[at].Exported;

            // Into the subassembly's axes first, then into the part that stands for it.
            Vector3D inside = subExported.Point(inAssembly.R.ApplyTransposed(p - inAssembly.T));
            side.Part = at;
            side.Point = here.R.ApplyTransposed(inside - here.T);
            side.Direction = here.R.ApplyTransposed(
                subExported.R.Apply(inAssembly.R.ApplyTransposed(d)));

            // The same chain the direction went through, as one rotation, so a hinge turned by it
            // lands in the part's axes as the side did.
            toPart = here.R.Transposed() * subExported.R * inAssembly.R.Transposed();
            return true;
        }

        private static MateWeld Weld(BuildContext c, MatesMate m, string key, out string reason)
        {
            reason = null;
            // Checks run in this order, so a suppressed mate is reported as suppressed even when
            // it is also broken.
            if (m.Suppressed) { reason = SuppressedReason; return null; }
            if (m.Error != 0 && !m.Warning) { reason = BrokenReason + " (error " + m.Error + ")."; return null; }
            if (HasFaceSide(m)) { reason = FaceReason; return null; }
            if (m.Entities == null || m.Entities.Count != 2)
            {
                reason = "It has " + (m.Entities == null ? 0 : m.Entities.Count) + " sides; Contours takes mates between two.";
                return null;
            }

            var part = new int[2];
            for (int i = 0; i < 2; i++)
            {
                MatesEntity e = m.Entities[i];
                int index;
                // Welds need only which bodies the sides are on, not their geometry.
                if (e.Found == "assembly" || string.IsNullOrEmpty(e.Component))
                {
                    // The enclosing flexible subassembly's frame, or the assembly itself.
                    if (!string.IsNullOrEmpty(m.In))
                    {
                        int frame;
                        if (!c.Frames.TryGetValue(m.In, out frame))
                        {
                            reason = "A side is the flexible subassembly " + m.In + "'s own frame, whose place isn't in the file.";
                            return null;
                        }
                        part[i] = frame;
                    }
                    else part[i] = -1;
                    continue;
                }
                // A component kept as a part is taken as that part before any subassembly lookup.
                if (c.Index.TryGetValue(e.Component, out index)) { part[i] = index; continue; }

                // A side on a rigid subassembly goes to its first part; one on a flexible
                // subassembly goes to its frame.
                MatesComponent sub;
                if (c.ByName.TryGetValue(e.Component, out sub) && sub.Subassembly)
                {
                    MatesComponent rigid = OutermostRigid(sub, c.ByName);
                    if (rigid == null)
                    {
                        int frame;
                        if (!c.Frames.TryGetValue(sub.Name, out frame))
                        {
                            reason = "A side is the flexible subassembly " + sub.Name + "'s own frame, whose place isn't in the file.";
                            return null;
                        }
                        part[i] = frame;
                        continue;
                    }
                    part[i] = FirstPartOf(c, rigid.Name);
                    if (part[i] < 0) { reason = "A side is on " + sub.Name + ", which has no parts in the file."; return null; }
                    continue;
                }

                reason = "A side is on " + e.Component + ", which isn't a part in the file.";
                return null;
            }

            // Two sides on one body, or both on the assembly, leave nothing to hold together.
            if (part[0] == part[1])
            {
                reason = part[0] < 0 ? BothAssemblyReason : BothOnePartReason;
                return null;
            }
            return new MateWeld(key, m.Feature, part[0], part[1]);
        }

        private static Mate Build(BuildContext c, MatesMate m, string key, out string reason)
        {
            MateSet set = c.Set;
            Dictionary<string, int> index = c.Index;
            reason = null;
            if (m.Suppressed) { reason = SuppressedReason; return null; }
            if (m.Error != 0 && !m.Warning) { reason = BrokenReason + " (error " + m.Error + ")."; return null; }
            if (HasFaceSide(m)) { reason = FaceReason; return null; }
            if (m.Entities == null || m.Entities.Count != 2)
            {
                reason = "It has " + (m.Entities == null ? 0 : m.Entities.Count) + " sides; Contours takes mates between two.";
                return null;
            }

            var sides = new MateSide[2];
            var axes = new Vector3D[2];
            var toPart = new[] { Rotation3.Identity, Rotation3.Identity };
            for (int i = 0; i < 2; i++)
            {
                MatesEntity e = m.Entities[i];
                // The first seven numbers are read: the point in metres, the direction, and the
                // radius in metres.
                if (e.Params == null || e.Params.Length < 8) { reason = "A side has no geometry in the file."; return null; }

                var p = new Vector3D(e.Params[0], e.Params[1], e.Params[2]) * Mm;
                var d = new Vector3D(e.Params[3], e.Params[4], e.Params[5]);
                // A zero direction is left unnormalised, so it doesn't become NaN.
                if (d.Length > 1e-12) d.Normalize();
                // Kept in the assembly's axes for the hinge below.
                axes[i] = d;

                // An unknown kind is cast as it stands. It is checked only after the side is
                // placed, so a missing part is reported first.
                var side = new MateSide { Shape = (MateShape)e.Kind, Radius = 1000 * e.Params[6] };
                if (e.Found == "assembly")
                {
                    if (e.Selection == 1 || e.Selection == 2 || e.Selection == 3)
                    {
                        reason = FaceReason;
                        return null;
                    }
                    // A side on a flexible subassembly's own plane or axis rides on its frame;
                    // any other assembly side is the assembly itself.
                    if (!string.IsNullOrEmpty(m.In))
                    {
                        int frame;
                        if (!c.Frames.TryGetValue(m.In, out frame))
                        {
                            reason = "A side is the flexible subassembly " + m.In + "'s own plane or axis, whose place isn't in the file.";
                            return null;
                        }
                        side.Part = frame;
                    }
                    else
                    {
                        side.Part = -1;
                    }
                    side.Point = p;
                    side.Direction = d;
                }
                else
                {
                    // A side on a subassembly goes to what stands for it.
                    MatesComponent sub;
                    // Only a name absent from the parts that is also a subassembly goes through
                    // OnSubassembly.
                    if (!string.IsNullOrEmpty(e.Component) && !index.ContainsKey(e.Component)
                        && c.ByName.TryGetValue(e.Component, out sub) && sub.Subassembly)
                    {
                        if (!OnSubassembly(c, sub, e, p, d, side, out toPart[i], out reason)) return null;
                    }
                    else
                    {
                        int at;
                        if (string.IsNullOrEmpty(e.Component) || !index.TryGetValue(e.Component, out at))
                        {
                            reason = "A side is on " + (string.IsNullOrEmpty(e.Component) ? "no part" : e.Component)
                                     + ", which isn't a part in the file.";
                            return null;
                        }
                        if (e.ComponentTransform == null || e.ComponentTransform.Length < 12)
                        {
                            reason = "A side has no part transform in the file.";
                            return null;
                        }

                        // Into the part's own axes, with the turn kept for the write-back.
                        PartPose exported = PoseOf(e.ComponentTransform);
                        side.Part = at;
                        side.Point = exported.R.ApplyTransposed(p - exported.T);
                        side.Direction = exported.R.ApplyTransposed(d);
                        toPart[i] = exported.R.Transposed();
                    }
                }
                if (!Enum.IsDefined(typeof(MateShape), side.Shape))
                {
                    reason = "A side's shape (" + e.Kind + ") isn't one Contours handles yet.";
                    return null;
                }
                sides[i] = side;
            }

            if (sides[0].Part == sides[1].Part)
            {
                reason = sides[0].Part < 0 ? BothAssemblyReason : BothOnePartReason;
                return null;
            }

            // Only the first dimension is used; with none, the value is 0.
            double param = m.Dimensions != null && m.Dimensions.Count > 0 ? m.Dimensions[0].Value : 0;
            var mate = new Mate(key, m.Name, m.Feature, m.Type, sides[0], sides[1]);
            if (m.Type == 6)
            {
                // The hinge where the two sides' axes cross, expressed in the first side's part.
                Vector3D hinge = Vector3D.CrossProduct(axes[0], axes[1]);
                if (hinge.Length > 1e-6)
                {
                    hinge.Normalize();
                    // For a side on the assembly, toPart stays the identity and the hinge stays in
                    // the assembly's axes.
                    mate.UseDocumentHinge(toPart[0].Apply(hinge));
                }
            }
            // Choose can still turn the mate down, and its reason is passed on.
            if (!mate.Choose(param, m.Minimum, m.Maximum, set.Parts, out reason)) return null;
            return mate;
        }

        /// <summary>The rotation and place a part was given, as the file's nine members and three metres scaled to millimetres.</summary>
        private static PartPose PoseOf(double[] t)
        {
            // Callers check for twelve numbers. The nine rotation numbers are orthonormalised to
            // take out rounding. The place is in metres: 0.1, 0, 0 becomes (100,0,0) mm.
            return new PartPose
            {
                R = Rotation3.FromColumns(t).Orthonormalized(),
                T = new Vector3D(t[9], t[10], t[11]) * Mm
            };
        }

        /// <summary>Whether the component, or any it sits in, is suppressed in SolidWorks.</summary>
        private static bool Suppressed(MatesComponent c, Dictionary<string, MatesComponent> byName)
        {
            for (MatesComponent p = c; p != null; p = Parent(p, byName))
                if (p.Suppressed) return true;
            return false;
        }

        /// <summary>Whether the component and every one it sits in are fixed.</summary>
        private static bool Grounded(MatesComponent c, Dictionary<string, MatesComponent> byName)
        {
            // A fixed part in a subassembly that isn't fixed is not ground.
            for (MatesComponent p = c; p != null; p = Parent(p, byName))
                if (!p.Fixed) return false;
            return true;
        }

        private static MatesComponent Parent(MatesComponent c, Dictionary<string, MatesComponent> byName)
        {
            MatesComponent parent;
            // An unknown parent, or one naming the component itself, ends the walk.
            return string.IsNullOrEmpty(c.Parent) || !byName.TryGetValue(c.Parent, out parent) || ReferenceEquals(parent, c)
                ? null : parent;
        }

        /// <summary>The part's file name without its extension, or the component's own name when it has no file.</summary>
        public static string Stem(MatePart part)
        {
            return string.IsNullOrEmpty(part.File) ? part.Name : Path.GetFileNameWithoutExtension(part.File);
        }
    }
}
