namespace CyreNia
{
    /// <summary>Sent when the speed threshold line on the chart is moved: the axis's new top speed.</summary>
    public class AxisMaxSpeedChangedMessage
    {
        public AxisMaxSpeedChangedMessage(double content)
        {
            Content = content;
        }

        public double Content { get; private set; }
    }
}
