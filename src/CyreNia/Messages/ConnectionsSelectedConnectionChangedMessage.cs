using CyreNia.Model;
using GalaSoft.MvvmLight.Messaging;

namespace CyreNia
{
    /// <summary>Sent when the motor chosen in the connections panel changes; it carries the motor, or null.</summary>
    public class ConnectionsSelectedConnectionChangedMessage : GenericMessage<Connection>
    {
        public ConnectionsSelectedConnectionChangedMessage(Connection connection)
            : base(connection)
        {
        }
    }
}
