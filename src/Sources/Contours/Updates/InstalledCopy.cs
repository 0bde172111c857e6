using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CyreNia.Updates
{
    /// <summary>
    /// The installed copy of Contours, as Windows Installer registered it.
    ///
    /// This asks Windows Installer through its documented queries.
    /// </summary>
    public sealed class InstalledCopy
    {
        /// <summary>
        /// The Windows Installer upgrade code shared by the releases of Contours.
        /// </summary>
        public const string UpgradeCode = "{CB519EA6-7E2A-4005-A485-812DE805E41B}";

        /// <summary>
        /// CharSet.Unicode binds the wide-character entry points, matching the StringBuilder
        /// buffers.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiEnumRelatedProducts(
            string upgradeCode, int reserved, int index, StringBuilder productCode);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetProductInfo(
            string product, string property, StringBuilder value, ref int length);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetComponentPath(
            string product, string component, StringBuilder path, ref int length);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiOpenDatabase(string path, IntPtr persist, out IntPtr handle);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiDatabaseOpenView(
            IntPtr database, string query, out IntPtr view);

        [DllImport("msi.dll")]
        private static extern int MsiViewExecute(IntPtr view, IntPtr record);

        [DllImport("msi.dll")]
        private static extern int MsiViewFetch(IntPtr view, out IntPtr record);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiRecordGetString(
            IntPtr record, int field, StringBuilder value, ref int length);

        [DllImport("msi.dll")]
        private static extern int MsiCloseHandle(IntPtr handle);

        /// <summary>The install's product code.</summary>
        public string ProductCode { get; private set; }

        /// <summary>The release it is, as the installer wrote it.</summary>
        public string Version { get; private set; }

        /// <summary>The executable this install installed, wherever it now lives.</summary>
        public string Exe { get; private set; }

        /// <summary>The folder the executable is in.</summary>
        public string Folder { get { return Path.GetDirectoryName(Exe); } }

        /// <summary>The running process's own file: Contours.exe, not the Contours.dll .NET runs in it.</summary>
        public static string RunningExe { get { return Environment.ProcessPath; } }

        /// <summary>
        /// Both paths are made full before an ordinal, case-insensitive compare, so differently
        /// written paths to one file match.
        /// </summary>
        public bool IsRunningFrom(string exePath)
        {
            return string.Equals(
                Normal(Exe), Normal(exePath), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The installed copy, or null when there is none to find.</summary>
        public static InstalledCopy Find()
        {
            try
            {
                // More than one product can share the upgrade code, so test each against
                // the file rather than always taking index 0.
                for (var index = 0; ; index++)
                {
                    // A braced GUID is 38 characters, plus one for the terminator.
                    var product = new StringBuilder(39);
                    // Any nonzero return, including the end of the list, ends the search with no
                    // copy found.
                    if (MsiEnumRelatedProducts(UpgradeCode, 0, index, product) != 0)
                        return null;

                    // A product whose executable cannot be found is passed over, not returned.
                    var exe = ExeOf(product.ToString());
                    if (exe is not null)
                        return new InstalledCopy
                        {
                            ProductCode = product.ToString(),
                            Version = Info(product.ToString(), "VersionString"),
                            Exe = exe
                        };
                }
            }
            catch (Exception ex)
                when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is IOException)
            {
                // No Windows Installer to ask.
                return null;
            }
        }

        /// <summary>
        /// The executable a product installed, found through the package it was installed from.
        /// </summary>
        private static string ExeOf(string productCode)
        {
            // The cached installer package the product was installed from, which is opened below
            // to find the component.
            var package = Info(productCode, "LocalPackage");
            if (string.IsNullOrEmpty(package) || !File.Exists(package))
                return null;

            var id = ComponentOf(package, "Contours.exe");
            if (id is null)
                return null;

            // length goes in as the buffer size and comes back as the length written.
            var length = 1024;
            var buffer = new StringBuilder(length);
            var code = MsiGetComponentPath(productCode, id, buffer, ref length);

            // 3 is installed locally; 4 runs from source.
            return (code == 3 || code == 4) && buffer.Length > 0 ? buffer.ToString() : null;
        }

        /// <summary>
        /// The component id for a file. The File table names a file as "short|long", so the
        /// long name is matched here rather than in the query.
        /// </summary>
        private static string ComponentOf(string package, string fileName)
        {
            // Both handles start at zero, so the finally closes only the ones that were opened.
            var database = IntPtr.Zero;
            var view = IntPtr.Zero;

            try
            {
                if (MsiOpenDatabase(package, IntPtr.Zero, out database) != 0)
                    return null;
                if (MsiDatabaseOpenView(database,
                        "SELECT `File`.`FileName`, `Component`.`ComponentId` " +
                        "FROM `File`, `Component` WHERE `File`.`Component_` = `Component`.`Component`",
                        out view) != 0)
                    return null;
                if (MsiViewExecute(view, IntPtr.Zero) != 0)
                    return null;

                IntPtr row;
                // Each fetched record is closed by the inner finally, even the one whose field is
                // returned.
                while (MsiViewFetch(view, out row) == 0)
                {
                    try
                    {
                        // File.FileName is "short|long".
                        var field = Field(row, 1);
                        var bar = field.IndexOf('|');
                        if (bar >= 0)
                            field = field.Substring(bar + 1);

                        if (string.Equals(field, fileName, StringComparison.OrdinalIgnoreCase))
                            return Field(row, 2);
                    }
                    finally
                    {
                        MsiCloseHandle(row);
                    }
                }

                return null;
            }
            finally
            {
                if (view != IntPtr.Zero) MsiCloseHandle(view);
                if (database != IntPtr.Zero) MsiCloseHandle(database);
            }
        }

        private static string Field(IntPtr row, int field)
        {
            // A value longer than the buffer does not read, and comes back empty.
            var length = 256;
            var buffer = new StringBuilder(length);
            // Empty rather than null, so callers can call IndexOf on the result without checking.
            return MsiRecordGetString(row, field, buffer, ref length) == 0 ? buffer.ToString() : "";
        }

        private static string Info(string productCode, string property)
        {
            var length = 1024;
            var buffer = new StringBuilder(length);
            // Null when the property cannot be read, which ExeOf and Find pass on.
            return MsiGetProductInfo(productCode, property, buffer, ref length) == 0
                ? buffer.ToString() : null;
        }

        private static string Normal(string path)
        {
            try
            {
                // An empty or null path becomes "", so GetFullPath is never called on it.
                return string.IsNullOrEmpty(path) ? "" : Path.GetFullPath(path);
            }
            catch (ArgumentException)
            {
                // A path GetFullPath rejects is compared as written.
                return path;
            }
        }
    }
}
