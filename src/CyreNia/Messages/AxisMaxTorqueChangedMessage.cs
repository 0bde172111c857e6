namespace CyreNia
{
    /// <summary>Sent when the torque threshold line on the chart is moved: the axis's new top torque.</summary>
    public class AxisMaxTorqueChangedMessage
    {
        public AxisMaxTorqueChangedMessage(double content)
        {
            Content = content;
        }

        public double Content { get; private set; }
    }
}
