using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace CyreNia
{
    /// <summary>
    /// The mates file the <c>ExportGlbForContours.vb</c> and <c>ExportStepForContours.vb</c>
    /// macros write beside an exported model: <c>Exports.glb</c> has its mates in
    /// <c>Exports.contours-mates.json</c>.
    /// </summary>
    public static class MatesFile
    {
        /// <summary>What a file <c>ExportGlbForContours.vb</c> or <c>ExportStepForContours.vb</c> wrote says it is.</summary>
        public const string Format = "contours-solidworks-mates";

        /// <summary>What a mates file's name ends in after the model's name.</summary>
        public const string Suffix = ".contours-mates.json";

        /// <summary>The mates file written beside <paramref name="modelFile"/>, whether it exists.</summary>
        public static string Beside(string modelFile)
        {
            // "Exports.glb" gives "Exports.contours-mates.json" in the same folder; null or empty
            // gives null.
            if (string.IsNullOrEmpty(modelFile)) return null;
            return Path.Combine(Path.GetDirectoryName(modelFile) ?? string.Empty,
                                Path.GetFileNameWithoutExtension(modelFile) + Suffix);
        }

        /// <summary>
        /// Throws <see cref="ModelFileException"/>, naming the obstacle, when the file isn't one
        /// the macros wrote.
        /// </summary>
        public static MatesDocument Read(string path)
        {
            // The stream is closed even when Read throws.
            using (FileStream stream = File.OpenRead(path))
                return Read(stream);
        }

        /// <summary>
        /// Throws <see cref="ModelFileException"/>, naming the obstacle, when the file isn't one
        /// the macros wrote.
        /// </summary>
        public static MatesDocument Read(Stream stream)
        {
            MatesDocument doc;
            try
            {
                // Only a SerializationException is turned into ModelFileException; other
                // exceptions from the stream pass through.
                doc = (MatesDocument)new DataContractJsonSerializer(typeof(MatesDocument)).ReadObject(stream);
            }
            catch (SerializationException error)
            {
                throw new ModelFileException("The mates file isn't one Contours can read: " + error.Message, error);
            }
            // The format is checked before the version, so a foreign file is never reported as a
            // wrong version.
            if (doc == null || doc.FormatName != Format)
                throw new ModelFileException("The file isn't a Contours mates file (made by the ExportStepForContours or ExportGlbForContours macro).");
            // Only version 1 is accepted, whether the number is older or newer.
            if (doc.Version != 1)
                throw new ModelFileException("The mates file is version " + doc.Version + "; this Contours reads version 1.");
            // Missing lists become empty, so callers can iterate without null checks.
            if (doc.Components == null) doc.Components = new System.Collections.Generic.List<MatesComponent>();
            if (doc.Mates == null) doc.Mates = new System.Collections.Generic.List<MatesMate>();
            if (doc.Problems == null) doc.Problems = new System.Collections.Generic.List<string>();
            if (doc.Paths == null) doc.Paths = new System.Collections.Generic.List<MatesPath>();
            return doc;
        }

        /// <returns>
        /// <c>null</c> with <paramref name="error"/> said, rather than the exception reaching
        /// whoever asked about a file a person can misname.
        /// </returns>
        public static MatesDocument TryRead(string path, out string error)
        {
            // Only these three exceptions become an error text; anything else still throws.
            error = null;
            try { return Read(path); }
            catch (ModelFileException obstacle) { error = obstacle.Message; }
            catch (IOException obstacle) { error = "The mates file couldn't be read: " + obstacle.Message; }
            catch (UnauthorizedAccessException obstacle) { error = "The mates file couldn't be read: " + obstacle.Message; }
            return null;
        }
    }

    /// <summary>What <c>ExportGlbForContours.vb</c> and <c>ExportStepForContours.vb</c> write: an assembly's components, mates and paths.</summary>
    [DataContract]
    public sealed class MatesDocument
    {
        /// <summary>Always <see cref="MatesFile.Format"/>.</summary>
        [DataMember(Name = "format")]
        public string FormatName { get; set; }

        /// <summary>
        /// Read accepts only 1.
        /// </summary>
        [DataMember(Name = "version")]
        public int Version { get; set; }

        /// <summary>Where in the tree the macro was started.</summary>
        [DataMember(Name = "exported")]
        public string Exported { get; set; }

        /// <summary>Which SolidWorks wrote the file.</summary>
        [DataMember(Name = "solidworks")]
        public string SolidWorks { get; set; }

        [DataMember(Name = "assembly")]
        public string Assembly { get; set; }

        [DataMember(Name = "configuration")]
        public string Configuration { get; set; }

        [DataMember(Name = "step")]
        public string Step { get; set; }

        /// <summary>The units the file's numbers are in.</summary>
        [DataMember(Name = "units")]
        public string Units { get; set; }

        [DataMember(Name = "components")]
        public System.Collections.Generic.List<MatesComponent> Components { get; set; }

        [DataMember(Name = "mates")]
        public System.Collections.Generic.List<MatesMate> Mates { get; set; }

        /// <summary>Problems the export reported, shown as they are.</summary>
        [DataMember(Name = "problems")]
        public System.Collections.Generic.List<string> Problems { get; set; }

        /// <summary>
        /// The paths the macro recorded. Optional: an older file does not carry them and
        /// <see cref="MateSet.Paths"/> stays empty.
        /// </summary>
        [DataMember(Name = "paths", IsRequired = false)]
        public System.Collections.Generic.List<MatesPath> Paths { get; set; }
    }

    /// <summary>
    /// One path as the macro recorded it: <c>Points</c> is a list of points in metres.
    /// </summary>
    [DataContract]
    public sealed class MatesPath
    {
        /// <summary>
        /// PathOf drops a path without a component.
        /// </summary>
        [DataMember(Name = "component")]
        public string Component { get; set; }

        [DataMember(Name = "feature")]
        public string Feature { get; set; }

        /// <summary>The profile's radius in metres; may be absent.</summary>
        [DataMember(Name = "radius", IsRequired = false)]
        public double? Radius { get; set; }

        /// <summary>
        /// False when absent.
        /// </summary>
        [DataMember(Name = "closed", IsRequired = false)]
        public bool Closed { get; set; }

        /// <summary>Metres, three coordinates to a point.</summary>
        [DataMember(Name = "points")]
        public System.Collections.Generic.List<double[]> Points { get; set; }
    }
}
