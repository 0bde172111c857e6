using System;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace CyreNia
{
    /// <summary>
    /// Names and places a project's model files and the code that goes with them.
    /// </summary>
    public static class ModelFiles
    {
        /// <summary>
        /// The folder a project's models live in: the project's name plus " models", beside the
        /// project file.
        /// </summary>
        public static string FolderFor(string projectFile)
            => Path.Combine(Path.GetDirectoryName(projectFile) ?? "", Path.GetFileNameWithoutExtension(projectFile) + " models");

        /// <summary>
        /// A model's stem, without a .step/.stp inner extension and without the " vN"
        /// <see cref="NextFree"/> may have appended.
        /// </summary>
        public static string StemOf(string file)
        {
            if (string.IsNullOrEmpty(file)) return "";
            var name = Path.GetFileNameWithoutExtension(file);
            if (name.EndsWith(".step", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".stp", StringComparison.OrdinalIgnoreCase))
                name = Path.GetFileNameWithoutExtension(name);
            // Both "Bracket v3.glb" and "Bracket.stp.glb" give "Bracket".
            return Regex.Replace(name, @" v\d+$", "").Trim();
        }

        /// <summary>
        /// Removes the characters Windows will not put in a file name, and trailing dots.
        /// Returns "" when nothing is left.
        /// </summary>
        public static string Clean(string name)
        {
            var bad = Path.GetInvalidFileNameChars();
            // Dots are trimmed after spaces, so "name. " becomes "name" and "..." becomes "".
            return new string((name ?? "").Where(c => !bad.Contains(c)).ToArray()).Trim().TrimEnd('.');
        }

        /// <summary>
        /// The first <c>folder/stem vN.glb</c> that neither the model nor its code sidecar is
        /// already at, so neither overwrites the other. <paramref name="exists"/> is a parameter
        /// so the file system stays out of it.
        /// </summary>
        public static string NextFree(string folder, string stem, Func<string, bool> exists = null)
        {
            // When no check is given, the real file system is asked.
            exists = exists ?? File.Exists;
            // There is no upper bound; the loop ends only at the first number that is free for
            // both files.
            for (int n = 1; ; n++)
            {
                var path = Path.Combine(folder, stem + " v" + n + ".glb");
                // A number counts as taken if either file has it, so with only "Bracket v1.py"
                // present the answer is "Bracket v2.glb".
                if (!exists(path) && !exists(Path.ChangeExtension(path, ".py"))) return path;
            }
        }
    }

    /// <summary>A project's own media folder could not be made or written into.</summary>
    public class ModelFileException : Exception
    {
        public ModelFileException(string message) : base(message) { }
        public ModelFileException(string message, Exception inner) : base(message, inner) { }
    }
}
