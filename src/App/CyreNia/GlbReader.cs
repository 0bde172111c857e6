using System;

namespace CyreNia
{
    /// <summary>
    /// What is known of the programs that write .glb models. Reading a .glb into a ModelScene is
    /// still to be written here.
    /// </summary>
    public static class GlbReader
    {
        /// <summary>
        /// Whether the program that wrote a .glb gives its colours in sRGB rather than the linear
        /// values glTF asks for: the STEP converter Contours runs (cascadio, over Open CASCADE), whose
        /// models are in metres.
        /// </summary>
        public static bool WritesSrgbColours(string generator)
        {
            if (string.IsNullOrEmpty(generator))
                return false;
            return generator.IndexOf("cascadio", StringComparison.OrdinalIgnoreCase) >= 0
                || generator.IndexOf("Open CASCADE", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
