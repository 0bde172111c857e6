/*
 * Lists the kinds a connection drag can be: none, axis or motor.
 */
namespace CyreNia.Behaviour
{
    public enum ConnectionDragKind
    {
        None,
        Axis,
        Motor
    }
}
