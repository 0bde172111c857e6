using System;
using System.Globalization;
using CyreNia.Model;

namespace CyreNia
{
    public static class ModelUnitsExtensions
    {
        public static double ToMillimetres(this ModelUnits units)
        {
            // Anything other than Millimetres counts as metres.
            return units == ModelUnits.Millimetres ? 1.0 : 1000.0;
        }

        public static double ToMillimetres(this ModelLengthUnit unit)
        {
            switch (unit)
            {
                case ModelLengthUnit.Millimetres: return 1.0;
                case ModelLengthUnit.Inches: return 25.4;
                case ModelLengthUnit.Feet: return 304.8;
                // Metres, and any unit not listed, count as 1000.
                default: return 1000.0;
            }
        }

        public static bool IsImperial(this ModelLengthUnit unit)
        {
            return unit == ModelLengthUnit.Inches || unit == ModelLengthUnit.Feet;
        }

        /// The coarse unit closest to a length unit: millimetres for millimetres and inches, metres otherwise.
        public static ModelUnits Nearest(this ModelLengthUnit unit)
        {
            // Inches go to millimetres because 25.4 is nearer 1 than 1000.
            return unit == ModelLengthUnit.Millimetres || unit == ModelLengthUnit.Inches
                ? ModelUnits.Millimetres : ModelUnits.Metres;
        }

        public static string InWords(this ModelLengthUnit unit)
        {
            switch (unit)
            {
                case ModelLengthUnit.Millimetres: return "mm";
                case ModelLengthUnit.Inches: return "inches";
                case ModelLengthUnit.Feet: return "feet";
                default: return "metres";
            }
        }
    }

    /// Whether the unit a model is in checks out, somewhere the file doesn't say: the check the Models
    /// page warns from, and the figures its footnote quotes.
    public static class ModelUnitsCheck
    {
        /// Past this, 10 m across, a model is bigger than any machine it could be, and was most likely
        /// read in the wrong unit.
        public const double LargestMm = 10000;

        /// <summary>
        /// This is strictly greater, so exactly 10,000 mm still passes.
        /// </summary>
        public static bool LooksTooBig(double sizeMm) { return sizeMm > LargestMm; }

        /// The unit a model was more likely made in, where its size doesn't check out; none below
        /// millimetres.
        public static ModelLengthUnit? Likelier(ModelLengthUnit unit)
        {
            switch (unit)
            {
                // Each step goes one unit smaller. Millimetres have nothing below them, so they
                // return null.
                case ModelLengthUnit.Metres: return ModelLengthUnit.Millimetres;
                case ModelLengthUnit.Feet: return ModelLengthUnit.Inches;
                case ModelLengthUnit.Inches: return ModelLengthUnit.Millimetres;
            }
            return null;
        }

        public static ModelLengthUnit UnitOf(double mmPerUnit)
        {
            foreach (var u in new[] { ModelLengthUnit.Millimetres, ModelLengthUnit.Inches, ModelLengthUnit.Feet, ModelLengthUnit.Metres })
                if (Math.Abs(u.ToMillimetres() - mmPerUnit) < 1e-6 * mmPerUnit) return u;
            return ModelLengthUnit.Metres;
        }

        /// The footnote for a model too big to be true: its size, and the unit it was more likely meant in.
        public static string Note(double sizeMm, ModelLengthUnit unit)
        {
            // A model within the limit gets no footnote.
            if (!LooksTooBig(sizeMm)) return string.Empty;
            // Imperial sizes are quoted in feet even for inches. For example, 30,480 mm in feet
            // reads "100 ft across: is it in inches?", and 25,000,000 mm in metres reads "25,000 m
            // across: is it in mm?".
            var across = unit.IsImperial()
                ? (sizeMm / 304.8).ToString("#,0", CultureInfo.CurrentCulture) + " ft"
                : (sizeMm / 1000).ToString("#,0", CultureInfo.CurrentCulture) + " m";
            var likelier = Likelier(unit);
            return across + " across: " + (likelier.HasValue
                ? "is it in " + likelier.Value.InWords() + "?"
                : "is that its real size?");
        }

        /// Which unit a freshly dropped glb is measured in, where the file says nothing about it.
        public static ModelLengthUnit GuessGlb(ModelScene read, bool hasMates)
        {
            // Anything with mates, a flagged generator, no bounds or no scene is taken as metres.
            if (read == null || read.Bounds.IsEmpty || hasMates || GlbReader.WritesSrgbColours(read.Generator))
                return ModelLengthUnit.Metres;
            var size = read.Bounds;
            var across = Math.Max(size.SizeX, Math.Max(size.SizeY, size.SizeZ));
            // Millimetres are chosen only where metres make the model too big and millimetres do
            // not. 1,500 units across gives 1,500,000 mm as metres, which is too big, and 1,500 mm
            // as millimetres, so it is taken as mm. At 20,000 units both readings are too big, so
            // it stays metres.
            return LooksTooBig(ModelLengthUnit.Metres.ToMillimetres() * across)
                && !LooksTooBig(ModelLengthUnit.Millimetres.ToMillimetres() * across)
                ? ModelLengthUnit.Millimetres : ModelLengthUnit.Metres;
        }

        /// The footnote for a glb taken as millimetres, naming the size metres would have given.
        public static string GuessNote(string fileName, ModelScene read, ModelLengthUnit taken)
        {
            if (taken != ModelLengthUnit.Millimetres || read == null || read.Bounds.IsEmpty) return string.Empty;
            var size = read.Bounds;
            var across = Math.Max(size.SizeX, Math.Max(size.SizeY, size.SizeZ));
            // The raw extent is in file units, which is the size in metres that this sentence
            // quotes.
            return fileName + " would be " + across.ToString("#,0", CultureInfo.CurrentCulture) + " m across in metres, so it's taken as mm. "
                + "Its card in Models changes it.";
        }
    }
}
