namespace CyreNia.ViewModel
{
    /// <summary>
    /// What a motor lost during a recording does to the take: whether the take ends, and whose take
    /// is kept.
    /// </summary>
    public static class RecordMotorLostRule
    {
        /// <summary>
        /// The take ends when one of its ticked axes loses its motor while it plays or stands paused.
        /// </summary>
        public static bool EndsTake(bool playing, bool paused, bool anySelected)
        {
            return anySelected && (playing || paused);
        }

        /// <summary>
        /// An axis's take is kept when it was ticked, took part in the take, still has its motor and
        /// was not cut off by losing it.
        /// </summary>
        public static bool SavesTake(bool selected, bool enabled, bool inTake, bool cutOff)
        {
            return selected && enabled && inTake && !cutOff;
        }
    }
}
