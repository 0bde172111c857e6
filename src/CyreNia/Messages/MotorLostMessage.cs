using CyreNia.Model;
using GalaSoft.MvvmLight.Messaging;

namespace CyreNia
{
    /// <summary>Sent when an axis's motor went without being disconnected; it carries the axis.</summary>
    public class MotorLostMessage : GenericMessage<Axis>
    {
        public MotorLostMessage(Axis axis)
            : base(axis)
        {
        }
    }
}
