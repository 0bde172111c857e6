namespace CyreNia.ViewModel
{
    /// <summary>
    /// Which of an axis's limits a threshold line on the chart stands for.
    /// </summary>
    public enum ThresholdType
    {
        speed,
        torque
    }
}
