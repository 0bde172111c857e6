using System;
using System.Collections.Generic;
using System.Linq;
using CyreNia.Model;

namespace CyreNia
{
    /// <summary>
    /// An override that could not be carried over to a new mates file, and why.
    /// </summary>
    public sealed class MateOverrideIssue
    {
        public MateOverrideIssue(MateOverride item, string reason)
        {
            Override = item;
            Reason = reason;
        }

        public MateOverride Override { get; private set; }

        /// <summary>The key of the mate it belonged to.</summary>
        public string Key { get { return Override.MateKey; } }

        /// <summary>Why it was left out.</summary>
        public string Reason { get; private set; }
    }

    /// <summary>
    /// Puts saved overrides back onto a set of mates, and converts their numbers
    /// between what the user sees and what the solver takes.
    /// </summary>
    public static class MateOverrides
    {
        /// <summary>
        /// The set with every override that still fits its mate applied, and the
        /// ones that do not in <paramref name="issues"/>.
        /// </summary>
        public static MateSet Apply(MateSet set, IEnumerable<MateOverride> overrides, out IList<MateOverrideIssue> issues)
        {
            // The list is made before the null check, so callers always get a list back, even when
            // there is no set.
            issues = new List<MateOverrideIssue>();
            if (set == null)
            {
                return null;
            }

            var byKey = new Dictionary<string, MateOverride>();
            // A null list of overrides counts as none. Only the first non-empty override for a key
            // is kept; later ones with the same key are dropped without being reported.
            foreach (MateOverride o in overrides ?? Enumerable.Empty<MateOverride>())
            {
                if (!o.IsEmpty && !byKey.ContainsKey(o.MateKey))
                {
                    byKey[o.MateKey] = o;
                }
            }

            if (byKey.Count == 0)
            {
                // Nothing to apply, so the very same set comes back rather than a copy.
                return set;
            }

            var mates = new List<Mate>();
            var seen = new HashSet<string>();
            foreach (Mate mate in set.Mates)
            {
                MateOverride o;
                if (!byKey.TryGetValue(mate.Key, out o))
                {
                    mates.Add(mate);
                    continue;
                }

                // Marked even when the override is refused below, so it is not also reported as
                // having no mate.
                seen.Add(mate.Key);
                // A changed type or limit kind keeps the mate as the file now has it and drops the
                // override.
                if (o.Type != mate.Type || o.WasLimit != mate.IsLimit)
                {
                    issues.Add(new MateOverrideIssue(o, "Its mate is a " + mate.TypeName.ToLowerInvariant() + " now, not a " + Mate.TypeNameOf(o.Type, o.WasLimit).ToLowerInvariant() + "."));
                    mates.Add(mate);
                }
                else if (!o.Off)
                {
                    // Only overrides that are not Off get here. An Off override adds nothing, so
                    // its mate is left out of the set.
                    mates.Add(mate.Overridden(ToSolver(o.Minimum, mate), ToSolver(o.Maximum, mate), ToSolver(o.Value, mate), o.Flip));
                }
            }

            // Keys that matched no mate are reported with SolidWorks' reason if it left that mate
            // out.
            foreach (MateOverride o in byKey.Values.Where(x => !seen.Contains(x.MateKey)))
            {
                LeftOutMate left = set.LeftOut.FirstOrDefault(l => l.Key == o.MateKey);
                issues.Add(new MateOverrideIssue(o, left != null
                    ? "SolidWorks leaves it out now: " + left.Reason
                    : "The mates file has no mate of this name now."));
            }

            return MateSet.Of(set.Parts, mates, set);
        }

        /// <summary>A user's number in the solver's units: degrees become radians.</summary>
        public static double? ToSolver(double? v, Mate mate)
        {
            if (!v.HasValue)
            {
                return null;
            }

            // 90 degrees becomes π/2, about 1.5708.
            return mate.IsAngle ? v.Value * Math.PI / 180.0 : v.Value;
        }

        /// <summary>A solver's number in the user's units: radians become degrees.</summary>
        public static double FromSolver(double v, Mate mate)
        {
            if (!mate.IsAngle)
            {
                return v;
            }

            // 0.5 radians becomes about 28.65 degrees.
            return v * 180.0 / Math.PI;
        }
    }
}
