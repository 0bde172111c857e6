using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using log4net;

namespace CyreNia
{
    /// <summary>How a conversion went: <see cref="Glb"/> the file to open, or <see cref="Error"/> why there is none.</summary>
    public sealed class StepConversion
    {
        public StepConversion(string glb, string error)
        {
            Glb = glb;
            Error = error;
        }

        public string Glb { get; private set; }

        /// <summary>Nothing to show, and what the shell should say instead.</summary>
        public string Error { get; private set; }
    }

    /// <summary>
    /// Turns a STEP file into the .glb the viewport reads.
    ///
    /// The conversion runs in a child Python interpreter and the answer is cached beside the STEP, so it is
    /// paid for once until the STEP changes.
    /// </summary>
    public static class StepConverter
    {
        // Exit codes the conversion script reports.
        private const int Converted = 0;
        /// <summary>
        /// These must match the codes step2glb.py exits with. Any other code is reported with its
        /// number.
        /// </summary>
        private const int CascadioMissing = 3;
        private const int Failed = 4;

        /// <summary>The Windows error for a program of the wrong bitness.</summary>
        private const int BadExeFormat = 193;

        internal const string Missing = "Contours' STEP converter is missing from its Tools folder. Reinstall Contours, or open a .glb instead.";
        internal const string Incomplete = "Contours' STEP converter is incomplete: cascadio is missing from its Tools folder. Reinstall Contours, or open a .glb instead.";
        internal const string Needs64Bit = "Opening a STEP file needs 64-bit Windows. Open a .glb instead.";

        public static bool IsStep(string path)
        {
            string ext = Path.GetExtension(path ?? "");
            return string.Equals(ext, ".step", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".stp", StringComparison.OrdinalIgnoreCase);
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(StepConverter));

        /// <summary>How long a part is given before the converter is assumed to be stuck.</summary>
        public static readonly TimeSpan Limit = TimeSpan.FromMinutes(5);

        /// <summary>
        /// This captures the first quoted name inside FILE_SCHEMA ((. FILE_SCHEMA (( 'ABC' )) gives
        /// ABC, and later names in the same list are ignored.
        /// </summary>
        private static readonly Regex Schema = new Regex(@"FILE_SCHEMA\s*\(\s*\(\s*'([^']*)'", RegexOptions.IgnoreCase);

        /// <summary>
        /// The first schema name the header declares, or null when it declares none.
        /// </summary>
        public static string SchemaOf(string header)
        {
            Match match = Schema.Match(header ?? string.Empty);
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// The schema declared in the first 64 KB of a STEP file, or null when there is none or the file will
        /// not read.
        /// </summary>
        public static string ReadSchema(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    var head = new byte[64 * 1024];
                    int filled = 0;
                    int n;
                    // Read may return fewer bytes than asked, so it repeats until 65,536 bytes are
                    // in or the file ends. A shorter file is read whole.
                    while (filled < head.Length && (n = stream.Read(head, filled, head.Length - filled)) > 0)
                    {
                        filled += n;
                    }

                    // The header is plain text, and any non-ASCII byte decodes as '?'.
                    return SchemaOf(System.Text.Encoding.ASCII.GetString(head, 0, filled));
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Whether the file declares the CONFIG_CONTROL_DESIGN schema, which carries no colours.
        /// </summary>
        public static bool CantHoldColours(string schema)
        {
            return schema != null && schema.StartsWith("CONFIG_CONTROL_DESIGN", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Where a STEP's converted model is cached, beside the STEP itself.</summary>
        public static string CachePathFor(string stepPath)
        {
            // part.step gives part.step.glb, so part.step and part.stp side by side keep separate
            // caches.
            return stepPath + ".glb";
        }

        /// <summary>
        /// True when the STEP has no cache, or is newer than its cache.
        /// </summary>
        public static bool NeedsConverting(DateTime? stepWritten, DateTime? glbWritten)
        {
            // Equal times count as up to date. When there is a cache but the STEP time is unknown,
            // the cache is used.
            return glbWritten == null || (stepWritten != null && stepWritten.Value > glbWritten.Value);
        }

        /// <summary>The script and its interpreter ship in a Tools folder beside the program.</summary>
        public static string ToolsFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools"); }
        }

        public static string PythonPath(string tools)
        {
            return Path.Combine(tools, "python", "python.exe");
        }

        /// <summary>
        /// -I isolates the interpreter from the machine's own Python settings, -B keeps it from writing
        /// bytecode caches; each path is quoted.
        /// </summary>
        public static string Arguments(string script, string input, string output)
        {
            return "-I -B \"" + script + "\" \"" + input + "\" \"" + output + "\"";
        }

        /// <summary>The cached .glb, converting first when the STEP is newer than it or has none.</summary>
        public static System.Threading.Tasks.Task<StepConversion> GlbForAsync(string stepPath)
        {
            return GlbForAsync(stepPath, ToolsFolder);
        }

        internal static System.Threading.Tasks.Task<StepConversion> GlbForAsync(string stepPath, string tools)
        {
            // The conversion can block for up to Limit, so it runs off the caller's thread. Only
            // ModelFileException becomes an Error; any other exception faults the returned task.
            return System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    return new StepConversion(GlbFor(stepPath, tools), null);
                }
                catch (ModelFileException failure)
                {
                    // A STEP that will not convert is a file the user chose, not a programming error - so it is
                    // reported back, never something the app falls over on.
                    return new StepConversion(null, failure.Message);
                }
            });
        }

        private static string GlbFor(string stepPath, string tools)
        {
            if (!File.Exists(stepPath)) throw new ModelFileException("The STEP file isn't there any more.");

            string glbPath = CachePathFor(stepPath);
            // UTC times keep a daylight-saving change from making the cache look newer or older
            // than it is.
            if (!NeedsConverting(File.GetLastWriteTimeUtc(stepPath), File.Exists(glbPath) ? (DateTime?)File.GetLastWriteTimeUtc(glbPath) : null))
            {
                return glbPath;
            }

            string script = Path.Combine(tools, "step2glb.py");
            string python = PythonPath(tools);
            // A damaged install is something Contours can say, never an error it hangs on.
            if (!File.Exists(script) || !File.Exists(python))
            {
                // This names the interpreter when it is missing and the script otherwise. When
                // both are missing, only the interpreter is named.
                Log.Warn("STEP convert: " + (File.Exists(python) ? script : python) + " is missing");
                throw new ModelFileException(Missing);
            }

            int code;
            string complaint;
            Run(python, Arguments(script, stepPath, glbPath), tools, out code, out complaint);

            // Exit 0 with no .glb on disk falls through to the last message, which then says exit
            // 0.
            if (code == Converted && File.Exists(glbPath)) return glbPath;
            if (code == CascadioMissing) throw new ModelFileException(Incomplete);
            if (code == Failed) throw new ModelFileException("The STEP file couldn't be converted. " + LastLine(complaint));
            throw new ModelFileException("Contours' STEP converter stopped (exit " + code + "). " + LastLine(complaint));
        }

        private static void Run(string program, string arguments, string folder, out int code, out string complaint)
        {
            // No shell and no window are used. The Tools folder is the working directory, so any
            // relative path the child uses resolves against it.
            var start = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = folder,
            };

            // A program the machine cannot start is not a failure of the conversion and not one of the model's -
            // it is something Contours can say in a message box, instead of falling over.
            var stopwatch = Stopwatch.StartNew();
            Process process;
            try
            {
                process = Process.Start(start);
            }
            catch (System.ComponentModel.Win32Exception oops)
            {
                Log.Warn("STEP convert: " + program + " not started: " + oops.Message);
                // Only the wrong-bitness error gets the 64-bit message. Any other start failure
                // passes the system's own text on.
                throw new ModelFileException(oops.NativeErrorCode == BadExeFormat
                    ? Needs64Bit
                    : "Contours' STEP converter couldn't be started: " + oops.Message);
            }

            using (process)
            {
                // Both streams are read at once so neither pipe can fill up and stall the child.
                var standardOut = process.StandardOutput.ReadToEndAsync();
                var standardError = process.StandardError.ReadToEndAsync();

                // Limit is 5 minutes, which is 300,000 ms.
                if (!process.WaitForExit((int)Limit.TotalMilliseconds))
                {
                    // The child may exit between the wait and the kill, and the kill then throws
                    // InvalidOperationException. Either way the timeout is reported.
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    Log.Warn("STEP convert: " + program + " stopped after " + Limit.TotalMinutes + " min");
                    throw new ModelFileException("Converting the STEP file took longer than " + Limit.TotalMinutes + " minutes and was stopped.");
                }

                // Waiting again without a limit lets the redirected output finish arriving.
                process.WaitForExit();
                code = process.ExitCode;
                // Both reads were started before the wait, so Result here only waits for each
                // stream to reach its end.
                complaint = standardError.Result.Trim();

                // What the child said and how long it took.
                string said = standardOut.Result.Trim();
                Log.Info("STEP convert: " + program + " " + arguments + ": exit " + code + " after " + stopwatch.ElapsedMilliseconds + " ms. "
                    + said + (complaint.Length > 0 ? " | " + complaint : ""));
            }
        }

        private static string LastLine(string text)
        {
            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the last non-empty line of stderr goes into the message. Empty stderr adds
            // nothing.
            return lines.Length == 0 ? "" : lines[lines.Length - 1];
        }
    }
}
