/*
 * Turns a loaded model scene, or a rig of several models, into the text and JSON the assistant
 * reads, with every length in millimetres. Of is the entry point: it numbers the parts from 1,
 * converts each part's box to mm, and fits cylinders to each part's surfaces. It keeps the large
 * cylinders and merges the round holes into PartSummary records. UseModels and UseNames then
 * attach the rig's models and the user's part names to that summary. ModelsText, NamesText,
 * ModelLine, PartTable and SceneJson read the same Parts list, so their ids agree with IdOf and
 * KeyOf.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Media.Media3D;

using CyreNia.Model;

namespace CyreNia.Generate.ModelBuilder
{
    /// <summary>
    /// What the assistant is told about the loaded model or rig, in mm.
    /// </summary>
    public sealed class SceneSummary
    {
        /// <summary>The most round holes kept per part.</summary>
        public const int HolesKept = 16;

        /// <summary>Every model in the rig, the first one included; empty when the user has loaded one model.</summary>
        public IList<RigModelSummary> Models { get; private set; } = new List<RigModelSummary>();

        private SceneSummary() { }

        /// <summary>
        /// Set only by Of or Empty; Empty leaves it blank, and Of turns a null name into blank.
        /// </summary>
        public string ModelName { get; private set; }
        public double MmPerUnit { get; private set; }
        public ModelUp Up { get; private set; }
        /// <summary>
        /// Lo and Hi are the scene's box corners in mm; they stay at (0, 0, 0) when there are no
        /// parts or the scene box is empty.
        /// </summary>
        public Point3D Lo { get; private set; }
        public Point3D Hi { get; private set; }

        /// <summary>The longest side of the model's box, in mm.</summary>
        public double Size
        {
            // Measures Hi minus Lo on each axis and takes the largest; a box from (0,0,0) to
            // (40,10,25) gives 40.
            get { return Math.Max(Hi.X - Lo.X, Math.Max(Hi.Y - Lo.Y, Hi.Z - Lo.Z)); }
        }

        public IList<PartSummary> Parts { get; private set; }
        /// <summary>
        /// IdOf maps a part key to its number and KeyOf maps back. If two parts share a key, IdOf
        /// points at the later number while KeyOf keeps both.
        /// </summary>
        public IDictionary<string, int> IdOf { get; private set; }
        public IDictionary<int, string> KeyOf { get; private set; }
        public ICollection<string> Keys { get; private set; }

        /// <summary>Whether the rig holds more than one model.</summary>
        public bool HasSeveralModels { get { return Models.Count > 1; } }

        /// <summary>Tells the assistant that these are the rig's models, each its own file.</summary>
        public void UseModels(IList<RigModelSummary> models)
        {
            // A list of zero or one models is replaced by an empty list, so HasSeveralModels is
            // the only test the other methods need.
            this.Models = models != null && models.Count > 1 ? models : new List<RigModelSummary>();
        }

        /// <summary>The model a part came from, or null.</summary>
        private RigModelSummary ModelOf(PartSummary p)
        {
            // Matches on model number. With no rig the list is empty and this gives null, which
            // callers turn into a blank name.
            return this.Models.FirstOrDefault(m => m.Number == p.ModelNumber);
        }

        /// <summary>The paragraph the prompt carries when there is a rig of models; null when there is not.</summary>
        public string ModelsText()
        {
            if (!this.HasSeveralModels)
                return null;

            // True when any model is marked first. The rest of the text then speaks of the first
            // model's frame and says its file can be changed.
            bool onlyAdded = this.Models.Any(m => m.IsFirst);

            var lines = new List<string>();
            lines.Add("The rig is " + this.Models.Count + " models, each its own file, placed in " + (onlyAdded ? "the first model's frame" : "the rig's frame") + " (every position here is in it):");

            foreach (RigModelSummary model in this.Models)
            {
                // Collects the ids of the parts that came from this model, in part order, for the
                // id range below.
                List<int> ids = new List<int>(this.Parts.Where(p => p.ModelNumber == model.Number).Select(p => p.Id));
                // A model whose parts are 5, 6 and 7 reads "3 parts, ids 5 to 7"; one part reads
                // "1 part, id 5". The range assumes the ids are consecutive.
                string shown = ids.Count == 0 ? "no parts (its file didn't open)"
                    : ids.Count + (ids.Count == 1 ? " part, id " + ids[0] : " parts, ids " + ids.Min() + " to " + ids.Max());
                string listed = "- " + model.Name + (model.IsFirst ? " (the first model, " + model.File + "): " : " (" + model.File + "): ") + shown;

                if (model.IsFirst)
                {
                    listed += ". model.glb is a new version of this file, and of it only.";
                }
                else
                {
                    // Only added models get a key prefix and a placement; the first model sits in
                    // its own frame.
                    listed += ", keys starting \"" + RigModel.PrefixOf(model.Number) + "\", placed at " + SceneSummary.Vec(model.Place, 1) + " mm";
                    // A zero turn is left out, so only turned models mention rotation angles.
                    if (model.Turn.Length > 1e-9)
                        listed += ", turned " + SceneSummary.Vec(model.Turn, 1) + " degrees about X, then Y, then Z";
                    listed += ".";
                }

                lines.Add(listed);
            }

            lines.Add(onlyAdded
                ? "The other models' files can't be changed, but their parts go in bodies and joints like the first model's."
                : "There is no first model, so no model's file can be changed here; their parts go in bodies and joints.");

            // Models numbered 1, 2 and 3 make copies start at 4.
            lines.Add("rig.json's models moves, turns and renames the added models, and adds a copy of any model (the first too), numbered from " + (this.Models.Max(m => m.Number) + 1) + ".");

            return string.Join("\n", lines);
        }

        /// <summary>The names the user gave parts, keyed by part key; blank ones take their own.</summary>
        public void UseNames(IDictionary<string, string> names)
        {
            // Every part is reset. A part missing from the names, or given a blank name, gets ""
            // back, and a null dictionary clears all names.
            foreach (PartSummary p in this.Parts)
                p.OwnName = names != null && names.TryGetValue(p.Key, out string own) && !string.IsNullOrWhiteSpace(own)
                    ? own.Trim()
                    : "";
        }

        /// <summary>A key that changes whenever the user's names for the parts change.</summary>
        public string NamesKey
        {
            // Joins "id=name" pairs of named parts with a control character that is unlikely to
            // appear in a name, so any rename, addition or removal gives a different string.
            get { return string.Join("\u0001", this.Parts.Where(p => !string.IsNullOrEmpty(p.OwnName)).Select(p => p.Id + "=" + p.OwnName)); }
        }

        /// <summary>The user's own list of names for the parts, or null when there are none.</summary>
        public string NamesText()
        {
            // Gives null when nothing is named, so the prompt can leave the paragraph out.
            List<PartSummary> named = this.Parts.Where(p => !string.IsNullOrEmpty(p.OwnName)).ToList();
            if (named.Count == 0)
                return null;

            // Each entry reads like 3 "lid" (file: part3), with the user's name beside the file's
            // own name.
            return "The user's own names for parts, which they call them by: "
                + string.Join("; ", named.Select(p => string.Format(Inv, "{0} \"{1}\" (file: {2})", p.Id, p.OwnName, p.Name)))
                + ". Use these names when you name a part to the user.";
        }

        /// <summary>Every part in the model, with its id, its box and its cylinders.</summary>
        public static SceneSummary Of(ModelScene scene, double mmPerUnit, ModelUp up, string modelName, CancellationToken token)
        {
            // Starts from a private instance so the property setters stay closed to callers.
            var s = new SceneSummary { ModelName = modelName ?? "", MmPerUnit = mmPerUnit, Up = up };
            var list = new List<PartSummary>();
            var ids = new Dictionary<string, int>();
            var keys = new Dictionary<int, string>();

            // Ids start at 1, in the order scene.Parts gives the parts. Every id-based output
            // depends on that order staying the same between calls.
            int next = 0;
            foreach (ModelPart part in scene.Parts)
            {
                // Checked once per part, because cylinder fitting below can be slow on large
                // meshes.
                token.ThrowIfCancellationRequested();
                next++;
                ids[part.Key] = next;
                keys[next] = part.Key;

                Rect3D raw = part.Bounds;
                // The raw box is in model units; multiplying each corner by mmPerUnit gives mm. A
                // unit of 0.0254 turns a 10-unit side into 0.254 mm.
                Point3D lo = new Point3D(raw.X * mmPerUnit, raw.Y * mmPerUnit, raw.Z * mmPerUnit);
                Point3D hi = new Point3D((raw.X + raw.SizeX) * mmPerUnit, (raw.Y + raw.SizeY) * mmPerUnit, (raw.Z + raw.SizeZ) * mmPerUnit);

                // The group is the key up to its last slash, so "frame/arm/pin" belongs to
                // "frame/arm"; a key with no slash has group "".
                string group = part.Key.Contains("/") ? part.Key.Substring(0, part.Key.LastIndexOf('/')) : "";

                // Fits once and lets both Largest and HolesOf select from the same results.
                IList<Fit> fitted = SceneSummary.Fitted(part, mmPerUnit);
                list.Add(new PartSummary(next, part, group, SceneSummary.Colour(part), lo, hi, SceneSummary.Largest(fitted), SceneSummary.HolesOf(fitted)));
            }

            // The read-only wrapper keeps callers from adding or removing parts after the ids are
            // fixed.
            s.Parts = list.AsReadOnly();
            s.IdOf = ids;
            s.KeyOf = keys;
            s.Keys = new HashSet<string>(ids.Keys);

            Rect3D b = scene.Bounds;
            // Only a real, non-empty scene box is converted; otherwise Lo and Hi keep their zero
            // defaults.
            if (scene.Parts.Count > 0 && !b.IsEmpty)
            {
                s.Lo = new Point3D(b.X * mmPerUnit, b.Y * mmPerUnit, b.Z * mmPerUnit);
                s.Hi = new Point3D((b.X + b.SizeX) * mmPerUnit, (b.Y + b.SizeY) * mmPerUnit, (b.Z + b.SizeZ) * mmPerUnit);
            }

            return s;
        }

        /// <summary>
        /// A summary with no parts, used before any model is loaded. It has unit scale, Z up, and
        /// empty lookups, so the readers work without null checks.
        /// </summary>
        public static SceneSummary Empty()
        {
            return new SceneSummary
            {
                ModelName = "",
                MmPerUnit = 1,
                Up = ModelUp.Z,
                Parts = new List<PartSummary>().AsReadOnly(),
                IdOf = new Dictionary<string, int>(),
                KeyOf = new Dictionary<int, string>(),
                Keys = new HashSet<string>(),
            };
        }

        /// <summary>Whether there is actually a model loaded, rather than the empty shell there always is.</summary>
        public bool HasModel { get { return Parts.Count > 0; } }

        /// <summary>
        /// What the assistant is looking at, written the way it numbered the pieces.
        /// </summary>
        public string SceneJson(IList<AxisInfo> axes, JsonObject rig, ModelMates mates = null, int lastModelNumber = 0)
        {
            // Builds one JSON object per part with the same ids as PartTable, so the assistant can
            // refer to parts in either form.
            JsonArray parts = new JsonArray();
            foreach (PartSummary p in this.Parts)
            {
                JsonObject o = new JsonObject
                {
                    ["id"] = p.Id,
                    ["key"] = p.Key,
                    ["name"] = p.Name,
                    ["group"] = p.Group,
                    ["colour"] = p.Colour,
                    ["triangles"] = p.Triangles,
                    ["box"] = new JsonArray(SceneSummary.V(p.Lo), SceneSummary.V(p.Hi)),
                    ["centre"] = SceneSummary.V(p.Centre),
                };

                // The model field appears only in a rig, and is blank when the part's model number
                // matches no listed model.
                if (this.HasSeveralModels)
                    o["model"] = ModelOf(p) != null ? ModelOf(p).Name : "";

                if (!string.IsNullOrEmpty(p.OwnName))
                    o["own_name"] = p.OwnName;

                // The JSON lists the merged holes (Holes), while PartTable lists Cylinders.
                if (p.Holes.Count > 0)
                {
                    o["cylinders"] = new JsonArray(p.Holes.Select(c => (JsonNode)new JsonObject
                    {
                        ["point"] = SceneSummary.V(c.Point),
                        ["axis"] = SceneSummary.V(c.Axis),
                        ["radius"] = SceneSummary.R(c.Radius),
                        ["length"] = SceneSummary.R(c.Length),
                    }).ToArray());
                }
                parts.Add(o);
            }

            // With no parts, model and box are written as JSON null rather than a blank name and a
            // zero box.
            JsonObject result = new JsonObject
            {
                ["model"] = this.HasModel ? this.ModelName : null,
                ["mm_per_unit"] = SceneSummary.R(this.MmPerUnit),
                ["up"] = this.Up == ModelUp.Z ? "Z" : "Y",
                ["box"] = this.HasModel ? new JsonArray(SceneSummary.V(this.Lo), SceneSummary.V(this.Hi)) : null,
                ["parts"] = parts,
                ["axes"] = new JsonArray(axes.Select(a => (JsonNode)new JsonObject { ["name"] = a.Name, ["unit"] = a.Unit }).ToArray()),
                ["rig"] = rig != null ? JsonNode.Parse(rig.ToJsonString()) : new JsonObject { ["bodies"] = new JsonArray() },
            };

            // Mates are written with part numbers looked up through IdOf, the same numbering the
            // parts carry.
            if (mates != null)
                result["mates"] = mates.ToJson(this.IdOf);

            // The highest model number used so far, once there has been more than one.
            if (lastModelNumber > 1)
                result["last_model_number"] = lastModelNumber;

            // The models array is written only when there are two or more models, matching
            // ModelsText.
            if (this.HasSeveralModels)
            {
                result["models"] = new JsonArray(this.Models.Select(m => (JsonNode)new JsonObject
                {
                    ["number"] = m.Number,
                    ["name"] = m.Name,
                    ["file"] = m.File,
                    ["first"] = m.IsFirst,
                    // Added models' keys start with their prefix; the first model's have none.
                    ["key_prefix"] = m.IsFirst ? "" : RigModel.PrefixOf(m.Number),
                    ["place"] = SceneSummary.V(m.Place),
                    ["turn"] = SceneSummary.V(m.Turn),
                }).ToArray());
            }

            // Written compactly, with no indentation.
            return result.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
        }

        /// <summary>One line for the top of the prompt.</summary>
        public string ModelLine()
        {
            // Parts with no slash in their key share the group "", which counts as one
            // subassembly. Groups "", "a" and "a/b" count as 3.
            int groups = this.Parts.Select(p => p.Group).Distinct().Count();
            // A rig of several models is named by its first model and a count of the rest.
            string what = this.HasSeveralModels
                ? "The rig: " + this.ModelName + " and " + (Models.Count - 1) + (Models.Count == 2 ? " more model" : " more models")
                : "The model: " + this.ModelName;
            // Numbers are formatted with the invariant culture, so a decimal point never becomes a
            // comma on other locales.
            return string.Format(Inv,
                "{0}, {1} parts in {2} subassemblies. mm_per_unit {3}. Up: {4}. Its box: {5} to {6} mm, {7} x {8} x {9} mm.",
                what, this.Parts.Count, groups,
                SceneSummary.Num(this.MmPerUnit, 3), this.Up == ModelUp.Z ? "Z" : "Y",
                SceneSummary.Vec(this.Lo, 1), SceneSummary.Vec(this.Hi, 1),
                SceneSummary.Num(this.Hi.X - this.Lo.X, 1), SceneSummary.Num(this.Hi.Y - this.Lo.Y, 1), SceneSummary.Num(this.Hi.Z - this.Lo.Z, 1));
        }

        /// <summary>What the model is made of, one line a part.</summary>
        public string PartTable()
        {
            var t = new StringBuilder();
            bool several = this.HasSeveralModels;
            t.Append(several
                ? "| id | name | model | subassembly | colour | box min | box max | cylinders: point, axis, radius, length |\n"
                : "| id | name | subassembly | colour | box min | box max | cylinders: point, axis, radius, length |\n");
            // The separator row needs one cell per header column: eight with the model column,
            // seven without.
            t.Append(several ? "|---|---|---|---|---|---|---|---|" : "|---|---|---|---|---|---|---|");
            foreach (PartSummary p in this.Parts)
            {
                // Each cylinder reads like (0, 0, 12.5) (0, 0, 1) r3.25 L20. The axis gets three
                // decimals because it is a unit vector.
                string holes = string.Join("; ", p.Cylinders.Select(c =>
                    string.Format(Inv, "{0} {1} r{2} L{3}", SceneSummary.Vec(c.Point, 1), SceneSummary.Vec(c.Axis, 3), SceneSummary.Num(c.Radius, 2), SceneSummary.Num(c.Length, 1))));
                // The branch's own name, without its ancestors; undercarriage/assembly goes under assembly.
                string branch = p.Group.Length > 0 ? p.Group.Split('/').Last() : "";
                // The model cell carries its own trailing separator, so the format string below
                // serves both layouts.
                string modelCell = several ? ((ModelOf(p) != null ? ModelOf(p).Name : "") + " | ") : "";
                t.Append(string.Format(Inv, "\n| {0} | {1} | {2}{3} | {4} | {5} | {6} | {7} |", p.Id, p.ShownName, modelCell, branch, p.Colour, SceneSummary.Vec(p.Lo, 1), SceneSummary.Vec(p.Hi, 1), holes.Length > 0 ? holes : "none"));
            }
            return t.ToString();
        }

        public static string Num(double x, int decimals = 1)
        {
            // Rounds to a fixed number of decimals in the invariant culture. 2.50 at one decimal
            // is "2.5".
            string s = x.ToString("F" + decimals, Inv);
            // Trailing zeros are trimmed only after a decimal point, so "3.0" becomes "3" while
            // "300" keeps its zeros.
            if (s.Contains(".")) s = s.TrimEnd('0').TrimEnd('.');
            // A small negative such as -0.04 at one decimal prints "-0.0", trims to "-0", and is
            // written as "0".
            return s == "-0" || s.Length == 0 ? "0" : s;
        }

        public static string Vec(Point3D p, int decimals = 1) { return "(" + SceneSummary.Num(p.X, decimals) + ", " + SceneSummary.Num(p.Y, decimals) + ", " + SceneSummary.Num(p.Z, decimals) + ")"; }
        public static string Vec(Vector3D v, int decimals = 1) { return "(" + SceneSummary.Num(v.X, decimals) + ", " + SceneSummary.Num(v.Y, decimals) + ", " + SceneSummary.Num(v.Z, decimals) + ")"; }

        /// <summary>
        /// R rounds JSON numbers to three decimals, a thousandth of a millimetre for lengths.
        /// </summary>
        private static double R(double x) { return Math.Round(x, 3); }
        private static JsonArray V(Point3D p) { return new JsonArray((JsonNode)R(p.X), (JsonNode)R(p.Y), (JsonNode)R(p.Z)); }
        private static JsonArray V(Vector3D v) { return new JsonArray((JsonNode)R(v.X), (JsonNode)R(v.Y), (JsonNode)R(v.Z)); }

        /// <summary>The colour of most of the triangles, for telling parts apart when naming them.</summary>
        private static string Colour(ModelPart part)
        {
            // A part with no per-triangle colours is reported as light grey.
            if (part.Colors == null || part.Colors.Length == 0)
                return "#cccccc";

            // Colours are packed integers. The most frequent one wins, and ties go to the colour
            // seen first, since GroupBy keeps first-seen order and OrderByDescending is stable.
            int best = part.Colors.GroupBy(x => x).OrderByDescending(g => g.Count()).First().Key;
            // Takes the red, green and blue bytes from bits 16–23, 8–15 and 0–7 as lowercase hex.
            return string.Format("#{0:x2}{1:x2}{2:x2}", (best >> 16) & 0xFF, (best >> 8) & 0xFF, best & 0xFF);
        }

        /// <summary>Up to three cylinders that each cover at least 5% of the part's area, biggest first.</summary>
        private static IList<CylinderSummary> Largest(IList<Fit> fitted)
        {
            // Relies on Fitted returning surfaces largest first. Filtering by a 5% share and then
            // taking three gives the three biggest qualifying cylinders.
            return fitted.Where(f => f.Share >= 0.05).Take(3).Select(f => f.Cylinder).ToList();
        }

        /// <summary>The round holes in a part, once the cylinders that are really one surface are one hole.</summary>
        private static IList<CylinderSummary> HolesOf(IList<Fit> fitted)
        {
            var holes = new List<CylinderSummary>();
            // Only surfaces whose fit reports a wrap of at least 0.35 count as holes. Fitted's
            // largest-first order decides which holes fill the sixteen places.
            foreach (Fit f in fitted.Where(f => f.Wrap >= 0.35))
            {
                CylinderSummary c = f.Cylinder;
                // Pieces of one cylinder that the mesh split into several surfaces are merged into
                // the first hole they match.
                int existing = holes.FindIndex(k => SceneSummary.SameCylinder(k, c));
                // Merging still happens after sixteen holes are kept, but no new hole is added.
                // The Largest pass below can still add up to three more.
                if (existing >= 0)
                    holes[existing] = SceneSummary.Joined(holes[existing], c);
                else if (holes.Count < SceneSummary.HolesKept)
                    holes.Add(c);
            }
            // The largest cylinders are shown too, whether or not they wrap far enough to count as holes.
            foreach (CylinderSummary c in SceneSummary.Largest(fitted))
                if (!holes.Any(k => SceneSummary.SameCylinder(k, c))) holes.Add(c);
            return holes;
        }

        /// <summary>Whether two cylinders are two bits of one, so one can be put where the other did not reach.</summary>
        private static bool SameCylinder(CylinderSummary a, CylinderSummary b)
        {
            // The axes must be parallel or opposite within about half a degree; the absolute value
            // lets opposite directions match.
            if (Math.Abs(Vector3D.DotProduct(a.Axis, b.Axis)) < 0.99996) return false;
            // Radii must agree within 2% of the larger one: 5 mm and 5.08 mm match, 5 mm and 5.2
            // mm do not.
            if (Math.Abs(a.Radius - b.Radius) > 0.02 * Math.Max(a.Radius, b.Radius)) return false;
            Vector3D d = b.Point - a.Point;
            // Removes the along-axis part of the offset between the two points, leaving b's
            // distance from a's axis line. It must be within 1% of a's radius, and never below
            // 0.001 mm: 0.05 mm for a 5 mm radius.
            return (d - Vector3D.DotProduct(d, a.Axis) * a.Axis).Length <= 0.01 * Math.Max(a.Radius, 0.1);
        }

        /// <summary>One cylinder spanning both, along the first one's axis.</summary>
        private static CylinderSummary Joined(CylinderSummary a, CylinderSummary b)
        {
            // Both cylinders are placed on a's axis with a's centre at 0. If a is 10 long and b's
            // centre projects to 12 with length 6, a spans -5 to 5 and b spans 9 to 15.
            double lo = Math.Min(-a.Length / 2, Vector3D.DotProduct(b.Point - a.Point, a.Axis) - b.Length / 2);
            double hi = Math.Max(a.Length / 2, Vector3D.DotProduct(b.Point - a.Point, a.Axis) + b.Length / 2);
            // In that example the result centres 5 along a's axis with length 20, covering the gap
            // between the pieces, and its radius is the mean of the two.
            return new CylinderSummary(a.Point + a.Axis * ((lo + hi) / 2), a.Axis, (a.Radius + b.Radius) / 2, hi - lo);
        }

        private static IList<Fit> Fitted(ModelPart part, double mm)
        {
            var done = new List<Fit>();
            // A part with less than one triangle has nothing to fit.
            if (part.Indices == null || part.Indices.Length < 3) return done;

            // Each surface is a set of triangle indices, as grouped by PartAxis.Surfaces.
            List<HashSet<int>> surfaces = PartAxis.Surfaces(part);
            double total = 0;
            var area = new Dictionary<HashSet<int>, double>();
            foreach (HashSet<int> s in surfaces)
            {
                // Areas are summed in the part's local coordinates. Share below is a ratio of
                // these sums, so only relative sizes matter.
                double a = s.Sum(t => SceneSummary.TriArea(part, t));
                area[s] = a;
                total += a;
            }
            // The part's own world matrix places its surface points in the scene frame.
            Matrix3D placed = part.World;
            Matrix3D directions = placed;
            // A copy with its translation zeroed moves axis vectors by rotation and scale only, so
            // directions are not shifted like points.
            directions.OffsetX = directions.OffsetY = directions.OffsetZ = 0;

            // Surfaces of fewer than four triangles are skipped. The rest are fitted largest
            // first, and Largest and HolesOf depend on that order.
            foreach (HashSet<int> s in surfaces.Where(x => x.Count >= 4).OrderByDescending(x => area[x]))
            {
                // FitCylinder returns null for a surface it cannot fit, and reports through
                // cylindrical how far around the axis the surface wraps.
                CylinderFace face = PartAxis.FitCylinder(part, s, out double cylindrical);
                if (face == null) continue;

                Point3D p = (placed.Transform(face.Origin));
                p = new Point3D(p.X * mm, p.Y * mm, p.Z * mm);
                Vector3D a = directions.Transform(face.Axis);
                // The transformed axis's length is the matrix's scale along that axis. A vanishing
                // axis is skipped before dividing by it.
                double al = a.Length;
                if (al < 1e-12) continue;
                a /= al;
                a = PartAxis.Positive(a);

                // The fitted radius is in local units, so it is scaled by the same axis scale and
                // then by mm per unit. Radius 2 under a scale of 1.5 at 10 mm per unit gives 30
                // mm.
                double rr = face.Radius * al * mm;
                // How far the surface runs along the axis.
                double lo = double.MaxValue, hi = double.MinValue;
                // Projects every corner of the surface's triangles onto the axis, measured from
                // the fitted origin, to find where the surface starts and ends.
                foreach (int t in s)
                    for (int c = 0; c < 3; c++)
                    {
                        int i = part.Indices[t * 3 + c];
                        Point3D q = placed.Transform(new Point3D(part.Positions[i * 3], part.Positions[i * 3 + 1], part.Positions[i * 3 + 2]));
                        double along = Vector3D.DotProduct(new Point3D(q.X * mm, q.Y * mm, q.Z * mm) - p, a);
                        lo = Math.Min(lo, along);
                        hi = Math.Max(hi, along);
                    }
                // The cylinder's point is moved to the middle of that span, so Point is its centre
                // and Length its full run. A span of -4 to 16 gives centre 6 and length 20.
                done.Add(new Fit
                {
                    Cylinder = new CylinderSummary(p + a * ((lo + hi) / 2), a, rr, hi - lo),
                    Share = total > 0 ? area[s] / total : 0,
                    Wrap = cylindrical,
                });
            }
            return done;
        }

        /// <summary>
        /// Half the length of the cross product of two edges is the triangle's area, in the model's
        /// own units.
        /// </summary>
        private static double TriArea(ModelPart part, int t)
        {
            float[] a = part.Positions;
            int i0 = part.Indices[t * 3] * 3, i1 = part.Indices[t * 3 + 1] * 3, i2 = part.Indices[t * 3 + 2] * 3;
            Vector3D u = new Vector3D(a[i1] - a[i0], a[i1 + 1] - a[i0 + 1], a[i1 + 2] - a[i0 + 2]);
            Vector3D v = new Vector3D(a[i2] - a[i0], a[i2 + 1] - a[i0 + 1], a[i2 + 2] - a[i0 + 2]);
            return Vector3D.CrossProduct(u, v).Length / 2;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// One fitted surface: its cylinder in mm, its share of the part's total surface area, and
        /// how far it wraps around its axis.
        /// </summary>
        private sealed class Fit
        {
            public CylinderSummary Cylinder;
            public double Share;
            public double Wrap;
        }
    }
}
