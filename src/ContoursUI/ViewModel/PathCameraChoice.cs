/*
 * Pairs a PathCamera value with a display name so camera views can be listed and picked.
 */
namespace CyreNia.ViewModel
{
    public sealed class PathCameraChoice
    {
        public PathCameraChoice(PathCamera camera, string name)
        {
            Camera = camera;
            Name = name;
        }

        public PathCamera Camera { get; private set; }
        public string Name { get; private set; }
    }
}
