// Stand-in for MaterialDesignColors.ColorManipulation.ColorAssist (MaterialDesignInXaml toolkit), not the real
// library: written from how Contours calls it. ModelSceneChart asks whether a background colour is light, to pick
// black or white ink over it.
using System.Windows.Media;

namespace MaterialDesignColors.ColorManipulation
{
    public static class ColorAssist
    {
        /// <summary>True when black text reads better on <paramref name="color"/> than white text does.</summary>
        public static bool IsLightColor(this Color color)
        {
            return ColorMath.ContrastRatio(color, Colors.Black) > ColorMath.ContrastRatio(color, Colors.White);
        }
    }
}
