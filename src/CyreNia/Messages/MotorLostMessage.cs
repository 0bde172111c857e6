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

        /// <summary>Set by the record page when the loss ended the take being recorded.</summary>
        public bool StoppedTake { get; set; }
    }
}
