using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyreNia.ViewModel
{
    /// <summary>One row of the Parts list: a part, or a group's heading, at a depth.</summary>
    public sealed class PartListEntry
    {
        private PartListEntry(ModelPart part, ModelGroup group, CyreNia.Model.RigPartGroup userGroup,
                              string name, int depth, IList<string> keys)
        {
            Part = part;
            Group = group;
            UserGroup = userGroup;
            Name = name;
            Depth = depth;
            Keys = keys;
        }

        public static PartListEntry ForPart(ModelPart part, int depth)
        {
            return new PartListEntry(part, null, null, part.Name, depth, new[] { part.Key });
        }

        public static PartListEntry ForGroup(ModelGroup group, string name, int depth, IList<string> keys)
        {
            return new PartListEntry(null, group, null, name, depth, keys);
        }

        public static PartListEntry ForUserGroup(CyreNia.Model.RigPartGroup group, IList<string> keys)
        {
            // A user group's heading is always at depth 0; Build adds its parts at depth 1.
            return new PartListEntry(null, null, group, group.Name, 0, keys);
        }

        public ModelPart Part { get; private set; }          // null for a heading
        public ModelGroup Group { get; private set; }        // null for a part or a user group
        public CyreNia.Model.RigPartGroup UserGroup { get; private set; }  // null unless a user group
        /// <summary>
        /// True for both kinds of heading.
        /// </summary>
        public bool IsGroup { get { return Group != null || UserGroup != null; } }
        public bool IsUserGroup { get { return UserGroup != null; } }
        public string Name { get; private set; }
        public int Depth { get; private set; }
        public IList<string> Keys { get; private set; }      // every part it holds, itself included
    }

    /// <summary>
    /// The Parts list, built from the user groups and the file's own group tree.
    /// A group is listed once it holds something or is a model's group; groups that
    /// share a name get a number after it.
    /// </summary>
    public static class PartGroups
    {
        /// <summary>
        /// <paramref name="userGroups"/> are the models' own groups (the ones a model's
        /// file doesn't have), listed first, above the file's own. Every part is
        /// shown: one a user group holds indented under its heading, one it doesn't at
        /// the level its file puts it.
        /// </summary>
        public static IList<PartListEntry> Build(ModelScene scene,
                                                 IEnumerable<CyreNia.Model.RigPartGroup> userGroups = null,
                                                 string aloneName = null)
        {
            var rows = new List<PartListEntry>();
            if (scene == null)
                return rows;

            // A part a user group holds is listed once, where the group is; the rest
            // go to their file's own groups.
            var grouped = new HashSet<string>();
            foreach (var group in userGroups ?? Enumerable.Empty<CyreNia.Model.RigPartGroup>())
            {
                var mine = new HashSet<string>(group.Parts);
                // Parts keep the scene's order, not the group's. A key with no part in the scene
                // is dropped, and grouped.Add lets a part held by two user groups appear only
                // under the first.
                var ps = scene.Parts.Where(p => mine.Contains(p.Key) && grouped.Add(p.Key)).ToList();
                // A user group gets a heading even when it ends up holding none of the scene's
                // parts.
                rows.Add(PartListEntry.ForUserGroup(group, ps.Select(p => p.Key).ToList()));
                foreach (var p in ps)
                    rows.Add(PartListEntry.ForPart(p, 1));
            }

            // Groups with an empty key are left out, and of several with one key only the first is
            // kept.
            var byKey = new Dictionary<string, ModelGroup>();
            foreach (var group in scene.Groups ?? new List<ModelGroup>())
                if (!string.IsNullOrEmpty(group.Key) && !byKey.ContainsKey(group.Key))
                    byKey[group.Key] = group;

            // The parent of a part or a group: "" is the file itself, also for a
            // parent the file doesn't list.
            var partsIn = new Dictionary<string, List<ModelPart>>();
            var groupsIn = new Dictionary<string, List<ModelGroup>>();
            foreach (var p in scene.Parts)
                ListOf(partsIn, Container(p.GroupKey, byKey)).Add(p);
            // Siblings keep the order the file lists them in.
            foreach (var g in byKey.Values.OrderBy(g => scene.Groups.IndexOf(g)))
                ListOf(groupsIn, Container(g.ParentKey, byKey)).Add(g);

            // With no model's group in the file, everything at the top goes under
            // one model's group of the given name.
            var aloneKey = ModelJoin.GroupKeyOf(1);
            // Only done when a name is given, there are parts, and the key is still free.
            if (aloneName != null && scene.Parts.Count > 0 && !byKey.Values.Any(g => g.IsModel)
                && !byKey.ContainsKey(aloneKey))
            {
                var undone = new ModelGroup(aloneKey, aloneName, string.Empty, 1);
                byKey[aloneKey] = undone;
                // Everything at the top moves under the new group, which becomes the only thing
                // left at the top.
                partsIn[aloneKey] = new List<ModelPart>(Of(partsIn, ""));
                groupsIn[aloneKey] = new List<ModelGroup>(Of(groupsIn, ""));
                partsIn.Remove("");
                groupsIn[""] = new List<ModelGroup> { undone };
            }

            var under = new Dictionary<string, List<ModelPart>>();
            Func<string, List<ModelPart>> partsUnder = null;
            partsUnder = delegate(string key)
            {
                List<ModelPart> all;
                if (under.TryGetValue(key, out all))
                    return all;
                // A copy, so appending the children's parts leaves partsIn unchanged.
                all = new List<ModelPart>(Of(partsIn, key));
                // Stored before the children are walked, so a loop of parent keys gets back the
                // list in progress instead of recursing without end.
                under[key] = all;
                foreach (var child in Of(groupsIn, key))
                    all.AddRange(partsUnder(child.Key));
                return all;
            };

            // A group holding no parts of its own and only one group with parts under
            // it is stepped into, stopping at a model's group.
            Func<string, string> inside = delegate(string key)
            {
                // Stepping stops after 64 levels even if the chain goes on.
                for (int level = 0; level < 64; level++)
                {
                    var holding = Of(groupsIn, key).Where(g => partsUnder(g.Key).Count > 0).ToList();
                    // Groups with no parts under them count neither way; a lone group with parts
                    // that is a model's group is not stepped into.
                    if (Of(partsIn, key).Count > 0 || holding.Count != 1 || holding[0].IsModel)
                        break;
                    key = holding[0].Key;
                }
                return key;
            };
            // The groups stepped past at the top get no row; listing starts inside them at depth
            // 0.
            var rootKey = inside("");

            var laid = new List<Tuple<ModelPart, ModelGroup, int, List<ModelPart>, string>>();
            Action<string, int> visit = null;
            visit = delegate(string key, int depth)
            {
                foreach (var p in Of(partsIn, key))
                    laid.Add(Tuple.Create(p, (ModelGroup)null, depth, (List<ModelPart>)null, (string)null));
                foreach (var g in Of(groupsIn, key))
                {
                    var all = partsUnder(g.Key);
                    // A group with no parts anywhere under it is left out with everything below
                    // it, unless it is a model's group.
                    if (all.Count == 0 && !g.IsModel)
                        continue;
                    laid.Add(Tuple.Create((ModelPart)null, g, depth, all, NameOf(g, Of(partsIn, g.Key), all)));
                    // Inside a model's group, the wrappers holding only one group with parts are
                    // skipped too.
                    visit(g.IsModel ? inside(g.Key) : g.Key, depth + 1);
                }
            };
            visit(rootKey, 0);

            // Where one name stands for more than one group, every one of them gets
            // a number after it in parentheses: PVC-1101 (1) and PVC-1101 (2).
            var named = laid.Where(r => r.Item2 != null && !r.Item2.IsModel)
                .GroupBy(r => r.Item5)
                .Where(n => n.Count() > 1).Select(n => n.Key).ToList();
            var numbered = new Dictionary<string, int>();
            foreach (var r in laid)
            {
                if (r.Item2 == null)
                {
                    // A part a user group holds is already listed under that group.
                    if (!grouped.Contains(r.Item1.Key))
                        rows.Add(PartListEntry.ForPart(r.Item1, r.Item3));
                    continue;
                }
                var name = r.Item5;
                if (named.Contains(name))
                {
                    int n;
                    numbered.TryGetValue(name, out n);
                    numbered[name] = ++n;
                    name = name + " (" + n + ")";
                }
                // A heading's Keys leave out the parts user groups hold; a group left with none
                // gets no row unless it is a model's group.
                var keys = r.Item4.Where(p => !grouped.Contains(p.Key)).Select(p => p.Key).ToList();
                if (keys.Count > 0 || r.Item2.IsModel)
                    rows.Add(PartListEntry.ForGroup(r.Item2, name, r.Item3, keys));
            }
            return rows;
        }

        private static readonly Regex Repeat = new Regex(@" \(\d+\)$");
        // What a GLB node goes by when nothing better named it: a matid, a product
        // code or a row number, then whatever the exporter wrote after it.
        private static readonly Regex Catalogue = new Regex(@"^[^_ ,]*\d{4}");

        /// <summary>
        /// What a group of parts is called: its own name unless that is only an
        /// instance id, otherwise the common start of the part names whose first word
        /// fills the most volume, first among the parts it holds directly, then among
        /// all of them.
        /// </summary>
        public static string NameOf(ModelGroup group, IList<ModelPart> direct, IList<ModelPart> all)
        {
            // A group's own name, unless it is only an instance id.
            if (!string.IsNullOrEmpty(group.Name) && !GlbReader.InstanceId.IsMatch(group.Name))
                return group.Name;

            foreach (var parts in new[] { direct, all })
            {
                // A trailing copy number such as " (2)" is dropped before names are compared;
                // empty and catalogue-style names take no part.
                var named = parts.Select(p => new { Name = Repeat.Replace(p.Name ?? string.Empty, string.Empty), Part = p })
                    .Where(p => p.Name.Length > 0 && !Catalogue.IsMatch(p.Name)).ToList();
                // With no usable names among the direct parts, all the parts under the group are
                // tried.
                if (named.Count == 0)
                    continue;
                // Volume plus a billionth per part: with equal volumes, e.g. all zero, 3 parts
                // (3e-9) beat 2 (2e-9); on a full tie the first word met wins. Words compare
                // ignoring case.
                var word = named.GroupBy(p => FirstWord(p.Name), StringComparer.OrdinalIgnoreCase)
                    .Select((g, i) => new { Key = g.Key,
                                            Weight = g.Sum(p => Volume(p.Part)) + 1e-9 * g.Count(), i })
                    .OrderByDescending(w => w.Weight).ThenBy(w => w.i).First().Key;
                var name = SharedStart(named.Where(p =>
                        string.Equals(FirstWord(p.Name), word, StringComparison.OrdinalIgnoreCase))
                    .Select(p => p.Name).Distinct().ToList());
                // Fewer than two letters or digits is not a name; all parts are tried next, then
                // Subassembly.
                if (name.Count(char.IsLetterOrDigit) >= 2)
                    return name;
            }
            return "Subassembly";
        }

        private static string FirstWord(string name)
        {
            // The word before the first comma, underscore or space.
            var cut = name.IndexOfAny(new[] { ',', '_', ' ' });
            // A name with no separator is its own first word.
            return cut < 0 ? name : name.Substring(0, cut);
        }

        /// <summary>
        /// A part's bounding box volume. A part with no bounds counts for nothing.
        /// </summary>
        private static double Volume(ModelPart p)
        {
            var bounds = p.Bounds;
            return bounds.IsEmpty ? 0.0 : bounds.SizeX * bounds.SizeY * bounds.SizeZ;
        }

        internal static string SharedStart(IList<string> names)
        {
            // NameOf turns the empty string down, having fewer than two letters or digits.
            if (names.Count == 0)
                return string.Empty;
            var first = names[0];
            var length = first.Length;
            foreach (var name in names.Skip(1))
            {
                int i = 0;
                // Compared ignoring case; the result keeps the first name's casing.
                while (i < length && i < name.Length && char.ToLowerInvariant(name[i]) == char.ToLowerInvariant(first[i]))
                    i++;
                length = i;
            }
            // Ending in the middle of a word (BR-1, BRB-123 and BR-110-1 sharing BR): cut at the word before.
            if (length > 0 && char.IsLetterOrDigit(first[length - 1]) && names.Any(s => s.Length > length && char.IsLetterOrDigit(s[length])))
                while (length > 0 && char.IsLetterOrDigit(first[length - 1]))
                    length--;
            // Valve A-1 and Valve A-2 share "Valve A-", trimmed to "Valve A".
            return first.Substring(0, length).TrimEnd(' ', ',', '_', '-', '.', ';', ':', '(', '/');
        }

        // A group's parent, if the file lists it; the file itself is "".
        private static string Container(string key, Dictionary<string, ModelGroup> groups)
        {
            return string.IsNullOrEmpty(key) || !groups.ContainsKey(key) ? string.Empty : key;
        }

        private static List<T> ListOf<T>(Dictionary<string, List<T>> d, string key)
        {
            List<T> list;
            // Creates and stores the list on first use, so it can be added to.
            if (!d.TryGetValue(key, out list))
                d[key] = list = new List<T>();
            return list;
        }

        private static List<T> Of<T>(Dictionary<string, List<T>> d, string key)
        {
            List<T> list;
            // A missing key gives a fresh list that is not stored, so reading never adds keys and
            // anything added to it is lost.
            return d.TryGetValue(key, out list) ? list : new List<T>();
        }
    }
}
