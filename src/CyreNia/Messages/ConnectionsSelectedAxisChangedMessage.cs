using CyreNia.Model;
using GalaSoft.MvvmLight.Messaging;

namespace CyreNia
{
    /// <summary>Sent when the axis chosen in the connections panel changes; it carries the axis, or null.</summary>
    public class ConnectionsSelectedAxisChangedMessage : GenericMessage<Axis>
    {
        public ConnectionsSelectedAxisChangedMessage(Axis axis)
            : base(axis)
        {
        }
    }
}
