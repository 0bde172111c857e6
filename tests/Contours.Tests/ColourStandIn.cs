using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace CyreNia.Tests
{
    // WPF's PresentationCore does not load on Linux. Where Contours asks for it (an axis colour, AxisColours
    // as a project file is read), the tests hand it the stand-in beside them (tests/PresentationCore).
    internal static class ColourStandIn
    {
        /// <summary>
        /// A module initializer runs before any test touches Contours, so the hook is in place
        /// before PresentationCore is first asked for.
        /// </summary>
        [ModuleInitializer]
        internal static void Hook()
        {
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                string standIn = Path.Combine(Path.GetDirectoryName(typeof(ColourStandIn).Assembly.Location), "PresentationCore.dll");
                // Every other assembly name gets null, which leaves its usual resolution
                // untouched.
                return name.Name == "PresentationCore" && File.Exists(standIn) ? context.LoadFromAssemblyPath(standIn) : null;
            };
        }
    }
}
