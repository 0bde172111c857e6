namespace CyreNia.ViewModel
{
    /// <summary>What holds an axis back from starting a test run at its Start.</summary>
    public enum StartBlock
    {
        /// <summary>Nothing: the axis may start.</summary>
        None,
        NotEnabled,
        NotAtStart,
        /// <summary>Nothing, as the test page reads it: the same as <see cref="None"/>.</summary>
        Blank = None
    }
}
