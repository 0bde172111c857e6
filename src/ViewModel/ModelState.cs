using System;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
    /// <summary>What the Model Files panel reads a rig as: which model file it
    /// uses, its length unit, which way is up, and where its mates come from.</summary>
    public sealed class ModelState : IEquatable<ModelState>
    {
        public ModelState(string file, ModelLengthUnit unit, ModelUp up, string matesFrom)
        {
            // Nulls become empty strings, so Equals and GetHashCode never meet null.
            File = file ?? "";
            Unit = unit;
            Up = up;
            MatesFrom = matesFrom ?? "";
        }

        public string File { get; private set; }
        public ModelLengthUnit Unit { get; private set; }
        public ModelUp Up { get; private set; }

        /// <summary>Where the mates were taken from, or empty.</summary>
        public string MatesFrom { get; private set; }

        // Without a rig, "nothing chosen" is built here with defaults.
        public static ModelState Of(ModelRig rig)
        {
            // Without a rig the state is no file, millimetres, Y up and no mates. It equals a rig
            // with exactly those values.
            return rig == null
                ? new ModelState("", ModelLengthUnit.Millimetres, ModelUp.Y, "")
                : new ModelState(rig.ModelFile, rig.LengthUnit, rig.Up, rig.MatesFrom);
        }

        public bool Equals(ModelState other)
        {
            // File and mates are compared ignoring case; unit and up must match exactly.
            return other != null
                && string.Equals(File, other.File, StringComparison.OrdinalIgnoreCase)
                && Unit == other.Unit
                && Up == other.Up
                && string.Equals(MatesFrom, other.MatesFrom, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ModelState);
        }

        public override int GetHashCode()
        {
            // Only File is hashed, so states differing only in unit, up or mates share a hash but
            // still compare unequal.
            return File.ToLowerInvariant().GetHashCode();
        }
    }
}
