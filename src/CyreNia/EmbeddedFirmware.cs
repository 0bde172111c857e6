using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using CoolMuscle.Communication;

namespace CyreNia
{
    /// <summary>
    /// The motor firmware embedded in the assembly as a resource.
    /// </summary>
    public static class EmbeddedFirmware
    {
        internal const string Prefix = "CyreNia.Firmware.";
        internal const string Extension = ".MSL";

        /// <summary>
        /// The single build embedded, or null when there is none or more than one.
        /// </summary>
        internal static string ResourceName => resourceName.Value;

        /// <summary>The version the build carries, taken from its resource name.</summary>
        public static string Version
        {
            get
            {
                var name = ResourceName;
                // Cuts the prefix and the extension off the name, so "CyreNia.Firmware.2.10.MSL"
                // gives "2.10".
                return name?.Substring(Prefix.Length, name.Length - Prefix.Length - Extension.Length);
            }
        }

        /// <summary>The parsed build, or null when there is none to send.</summary>
        public static FirmwareFile File => file.Value;

        /// <summary>Why there is none; blank when there is one.</summary>
        public static string Error { get { _ = File; return error; } }

        private static readonly Lazy<string> resourceName = new Lazy<string>(FindResource);
        private static readonly Lazy<FirmwareFile> file = new Lazy<FirmwareFile>(Read);
        /// <summary>
        /// Only Read writes this; Error reads File first, so the lazy read has run before this is
        /// returned.
        /// </summary>
        private static string error;

        private static string FindResource()
        {
            // The prefix must match its case exactly, while the extension may be in any case.
            var names = typeof(EmbeddedFirmware).Assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal) && n.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // No match and several matches both give null, and Read reports both with the same
            // message.
            return names.Count == 1 ? names[0] : null;
        }

        private static FirmwareFile Read()
        {
            var name = ResourceName;
            if (name == null)
            {
                error = "Contours carries no motor firmware, or more than one";
                return null;
            }
            try
            {
                using (var stream = typeof(EmbeddedFirmware).Assembly.GetManifestResourceStream(name))
                using (var reader = new StreamReader(stream, Encoding.ASCII))
                    return FirmwareFile.Parse(reader.ReadToEnd(), out error);
            }
            catch (Exception e)
            {
                // The Lazy keeps this null, so a failed read is not tried again in this process.
                error = "Contours couldn't read its motor firmware: " + e.Message;
                return null;
            }
        }
    }
}
