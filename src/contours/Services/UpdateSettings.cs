using System;
using System.Globalization;
using System.IO;
using log4net;
using CyreNia.Updates;
using Properties = CyreNia.Properties.Settings;

namespace CyreNia.Services
{
    /// <summary>
    /// Where the updater keeps what it remembers, in <c>state.txt</c> in the
    /// folder beside its downloads.
    ///
    /// <para>This is not the system's <c>user.config</c>. That belongs to the
    /// version: an update installs a new one with a new settings store, so what
    /// is kept here has to live outside it.</para>
    /// </summary>
    public sealed class UpdateSettings : IUpdateSettings
    {
        private readonly string file;
        private bool loaded;
        private DateTime? lastCheckUtc;
        private string skipped = "";
        private string announced = "";

        /// <param name="folder">Where the file is; the installed updater folder
        /// when left out, a test folder in the tests.</param>
        public UpdateSettings(string folder = null)
        {
            file = Path.Combine(folder ?? UpdateDownload.Folder, "state.txt");
        }

        /// <summary>Whether to look for an update when Contours starts up. The
        /// Options setting.</summary>
        public bool CheckAtStart { get { return Properties.Settings.Default.UpdateCheckAtStart; } }

        /// <summary>
        /// Each accessor loads first, so a value set before any read is never overwritten by a
        /// later Load. Setting null stores an empty string.
        /// </summary>
        public DateTime? LastCheckUtc { get { Load(); return lastCheckUtc; } set { Load(); lastCheckUtc = value; } }
        public string Skipped { get { Load(); return skipped; } set { Load(); skipped = value ?? ""; } }
        public string Announced { get { Load(); return announced; } set { Load(); announced = value ?? ""; } }

        private void Load()
        {
            if (loaded) return;
            // Marked before reading, so a file that fails to read is not tried again and the
            // defaults stay.
            loaded = true;
            try
            {
                if (!File.Exists(file)) return;
                foreach (var line in File.ReadAllLines(file))
                {
                    int separator = line.IndexOf('=');
                    // Lines with no '=' or an empty key are skipped, and unknown keys are ignored.
                    // The split is at the first '=', so a value may contain more of them.
                    if (separator <= 0) continue;
                    var key = line.Substring(0, separator);
                    var text = line.Substring(separator + 1);
                    switch (key)
                    {
                        case "lastCheck":
                            // Save writes this with "o", and RoundtripKind keeps it as UTC. A
                            // value that does not parse leaves lastCheckUtc null.
                            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var when))
                                lastCheckUtc = when.ToUniversalTime();
                            break;
                        case "skipped": skipped = text; break;
                        case "announced": announced = text; break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                LogManager.GetLogger(typeof(UpdateSettings))
                    .Warn("Updates: couldn't read " + file, ex);
            }
        }

        /// <summary>Write what has been set, in case the installer shuts
        /// Contours down before it gets a chance.</summary>
        public void Save()
        {
            // Loaded first so values not set in this run are written back as they were, not as
            // defaults.
            Load();
            try
            {
                // The whole file is rewritten each time. A failure is only logged, and the values
                // stay in memory.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllLines(file, new[]
                {
                    "lastCheck=" + (lastCheckUtc.HasValue ? lastCheckUtc.Value.ToString("o", CultureInfo.InvariantCulture) : ""),
                    "skipped=" + skipped,
                    "announced=" + announced
                });
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                LogManager.GetLogger(typeof(UpdateSettings))
                    .Warn("Updates: couldn't write " + file, ex);
            }
        }
    }
}
