/*
 * Keeps a set of id strings in a UTF-8 text file, one per line, so they outlive the process.
 * Remember and Forget each rewrite the whole file through Change under one static lock, and
 * Pending reads a snapshot under the same lock. Sweep hands that snapshot to the model's Delete
 * and forgets every id not returned, so the returned ids stay on record for a later sweep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace CyreNia.Generate
{
    /// The ids of files uploaded to the model that still have to be deleted, kept in a text
    /// file so that a later conversation can delete what an earlier one left behind.
    public sealed class FileJanitor
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileJanitor));
        /// <summary>
        /// Static, so one lock covers every instance in this process and reads and writes of the
        /// file never interleave here; it does not coordinate with other processes.
        /// </summary>
        private static readonly object Gate = new object();

        /// The record's file name.
        public const string FileName = "GenerateFiles.txt";

        /// <summary>
        /// A null or empty path makes the janitor a no-op: Change returns at once and Read gives an
        /// empty set.
        /// </summary>
        private readonly string path;

        /// The per-user path, under the local application data folder.
        public static string DefaultPath
        {
            get
            {
                // The folders are only created when Change first writes.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Weldeto", "CyreNia", FileName);
            }
        }

        public FileJanitor(string path)
        {
            this.path = path;
        }

        public void Remember(IEnumerable<string> ids)
        {
            Change(set =>
            {
                // A null sequence adds nothing; blank ids are skipped and the rest trimmed, so "
                // a" and "a" become one entry, and duplicates collapse in the set.
                foreach (var id in ids ?? Enumerable.Empty<string>())
                    if (!string.IsNullOrWhiteSpace(id))
                        set.Add(id.Trim());
            });
        }

        public void Forget(IEnumerable<string> ids)
        {
            Change(set =>
            {
                // Trimmed the same way as in Remember so the stored entry matches; ids not on
                // record are ignored.
                foreach (var id in ids ?? Enumerable.Empty<string>())
                    if (id != null)
                        set.Remove(id.Trim());
            });
        }

        public IList<string> Pending()
        {
            // ToList returns a copy in ordinal order that later changes to the file do not affect.
            lock (Gate)
                return Read().ToList();
        }

        /// Deletes every file on the record and forgets those that went; what will not delete
        /// stays on the record for a later sweep.  A failure is logged, not thrown.
        public async Task Sweep(IShowModel model, CancellationToken token)
        {
            // The snapshot is taken before the await and no lock is held during Delete, so ids
            // remembered meanwhile are not in it and this sweep cannot forget them.
            IList<string> pending = Pending();
            if (pending.Count == 0 || model == null)
                return;
            try
            {
                IList<string> fell = await model.Delete(pending, token).ConfigureAwait(false);
                // The returned ids count as still to delete: pending {a, b, c} with {b} returned
                // forgets a and c and logs 2 of 3.
                Forget(pending.Except(fell));
                Log.Info("Generate: deleted " + (pending.Count - fell.Count)
                    + " of " + pending.Count + " file(s) left by an earlier conversation");
            }
            catch (Exception e)
            {
                // Every exception, cancellation included, is logged and leaves the record as it
                // was.
                Log.Warn("Generate: couldn't delete the files an earlier conversation left: "
                    + GenerateErrors.Describe(e));
            }
        }

        private void Change(Action<SortedSet<string>> change)
        {
            if (string.IsNullOrEmpty(path))
                return;
            lock (Gate)
                try
                {
                    SortedSet<string> set = Read();
                    change(set);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Ordinal order, CRLF after each id, UTF-8 without a byte order mark; Read
                    // trims each line, so the line ends do no harm.
                    File.WriteAllText(path, string.Concat(set.Select(id => id + "\r\n")), new UTF8Encoding(false));
                }
                catch (Exception e)
                {
                    // A write failure is only logged; the caller cannot tell that the record did
                    // not change.
                    Log.Warn("Generate: couldn't update the list of files to delete " + path + ": " + e.Message);
                }
        }

        private SortedSet<string> Read()
        {
            // Ordinal comparison keeps ids case-sensitive and in a fixed order.
            var set = new SortedSet<string>(StringComparer.Ordinal);
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                        if (!string.IsNullOrWhiteSpace(line))
                            set.Add(line.Trim());
            }
            catch (Exception e)
            {
                // ReadAllLines reads the whole file before the loop adds anything, so an
                // unreadable file gives an empty set.
                Log.Warn("Generate: couldn't read the list of files to delete " + path + ": " + e.Message);
            }
            return set;
        }
    }
}
