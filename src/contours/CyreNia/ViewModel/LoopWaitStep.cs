namespace CyreNia.ViewModel
{
    /// <summary>What a looped test run does next while it waits on its axes before a pass.</summary>
    public enum LoopWaitStep
    {
        /// <summary>The loop was stopped: leave the wait.</summary>
        Abandon,
        /// <summary>The axes are ready: start the pass.</summary>
        Start,
        /// <summary>Keep waiting.</summary>
        Wait,
        /// <summary>The wait ran out: give up the loop.</summary>
        GiveUp
    }
}
