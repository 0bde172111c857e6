using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace CyreNia.Updates
{
    /// <summary>
    /// How Contours and ContoursUpdater.exe talk: the request goes as command-line arguments
    /// (<c>--name value</c>, each value quoted for Windows), the result comes back as a
    /// <c>key=value</c> text file: <c>version</c>, <c>code</c>, <c>installed</c> (true/false),
    /// <c>note</c> and <c>log</c>.
    /// </summary>
    public static class UpdaterProtocol
    {
        public static string Arguments(UpdaterRequest request)
        {
            var arguments = new StringBuilder();
            Add(arguments, "pid", request.ProcessId.ToString(CultureInfo.InvariantCulture));
            Add(arguments, "started", request.ProcessStarted.ToString(CultureInfo.InvariantCulture));
            Add(arguments, "installer", request.Installer);
            Add(arguments, "sha256", request.Sha256);
            Add(arguments, "version", request.Version);
            Add(arguments, "target", request.TargetFolder);
            Add(arguments, "exe", request.ContoursExe);
            Add(arguments, "project", request.Project);
            Add(arguments, "log", request.InstallerLog);
            Add(arguments, "result", request.ResultFile);
            return arguments.ToString();
        }

        /// <summary>One argument quoted so that Windows reads it back whole: backslashes
        /// before a quote and at the end are doubled, quotes are escaped.</summary>
        public static string Quote(string value)
        {
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? "")
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                quoted.Append(c);
            }
            quoted.Append('\\', backslashes * 2);
            return quoted.Append('"').ToString();
        }

        /// <summary>The result file the updater wrote; null when there is none.</summary>
        public static UpdaterResult ReadResult(string file)
        {
            if (!File.Exists(file))
            {
                return null;
            }
            var result = new UpdaterResult { Code = -1 };
            foreach (var line in File.ReadAllLines(file))
            {
                int separator = line.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }
                string text = line.Substring(separator + 1).Trim();
                switch (line.Substring(0, separator).Trim())
                {
                    case "version": result.Version = text; break;
                    case "code":
                        int code;
                        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
                        {
                            result.Code = code;
                        }
                        break;
                    case "installed": result.Installed = string.Equals(text, "true", StringComparison.OrdinalIgnoreCase); break;
                    case "note": result.Note = text; break;
                    case "log": result.InstallerLog = text; break;
                }
            }
            return result;
        }

        private static void Add(StringBuilder arguments, string name, string value)
        {
            if (arguments.Length > 0)
            {
                arguments.Append(' ');
            }
            arguments.Append("--").Append(name).Append(' ').Append(Quote(value));
        }
    }
}
