using System;
using System.Linq;
using System.IO;

namespace CyreNia
{
    /// <summary>
    /// Media is stored relative to the project's folder where the two share a root, so that
    /// folder can be moved together with its media. Paths on another root keep the absolute
    /// path they were picked at.
    /// </summary>
    public static class MediaPaths
    {
        private static readonly char[] Separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

        /// <summary>
        /// What gets written into the project for <paramref name="absolutePath"/>: relative to
        /// <paramref name="projectFolder"/> when both are rooted and share a root, the string
        /// unchanged otherwise.
        /// </summary>
        public static string MakeRelative(string absolutePath, string projectFolder)
        {
            // A null path comes back as "", and a blank one comes back unchanged.
            if (string.IsNullOrWhiteSpace(absolutePath) || string.IsNullOrWhiteSpace(projectFolder)) return absolutePath ?? "";
            if (!Path.IsPathRooted(absolutePath) || !Path.IsPathRooted(projectFolder)) return absolutePath;

            string full, root;
            try
            {
                full = Path.GetFullPath(absolutePath);
                root = Path.GetFullPath(projectFolder);
            }
            catch (Exception) { return absolutePath; }

            // Case is ignored in every comparison below, as Windows paths do.
            var comparison = StringComparison.OrdinalIgnoreCase;
            // Different roots, such as two drives, have no relative path between them.
            if (!string.Equals(Path.GetPathRoot(full), Path.GetPathRoot(root), comparison)) return absolutePath;

            var fileParts = full.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            var folderParts = root.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            int length = 0;
            // The file's last part is never counted as shared, so the file name always stays in
            // the result.
            while (length < fileParts.Length - 1 && length < folderParts.Length
                && string.Equals(fileParts[length], folderParts[length], comparison)) length++;
            if (length == 0) return absolutePath;

            // There is one ".." per folder part past the shared ones, so C:\Media\clip.mp4 against
            // C:\Projects\Show shares one part and gives ..\..\Media\clip.mp4 on Windows.
            var rest = Enumerable.Repeat("..", folderParts.Length - length).Concat(fileParts.Skip(length));
            return string.Join(Path.DirectorySeparatorChar.ToString(), rest);
        }

        /// <summary>
        /// What a stored path resolves to against the project's folder: rooted paths are their own
        /// answer, relative ones are combined with the folder. When that file is missing, a file of
        /// the same name directly in the project's folder is tried. When nothing is found the
        /// resolved path is returned, so a missing file is reported by the name it was meant to be
        /// under. <paramref name="fileExists"/> is a parameter so the file system stays out of it.
        /// </summary>
        public static string Resolve(string storedPath, string projectFolder, Func<string, bool> fileExists)
        {
            if (string.IsNullOrWhiteSpace(storedPath)) return "";
            if (string.IsNullOrWhiteSpace(projectFolder)) return storedPath;

            string inProject;
            try
            {
                inProject = Path.IsPathRooted(storedPath) ? storedPath : Path.GetFullPath(Path.Combine(projectFolder, storedPath));
            }
            catch (Exception) { return storedPath; } // Not a path at all; let the reader say so

            if (fileExists(inProject)) return inProject;
            try
            {
                // This finds media that was moved into the project's own folder after its path was
                // stored.
                var alongside = Path.Combine(projectFolder, Path.GetFileName(inProject));
                if (fileExists(alongside)) return alongside;
            }
            catch (Exception) { }
            return inProject;
        }
    }
}
