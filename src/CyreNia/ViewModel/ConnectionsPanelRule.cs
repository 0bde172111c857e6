namespace CyreNia.ViewModel
{
    /// <summary>
    /// When the connections panel shows. A pinned panel shows on its own, except while recording or testing;
    /// an unpinned one only when asked for.
    /// </summary>
    public static class ConnectionsPanelRule
    {
        /// <summary>The panel's button: opens a closed panel; closes an open one, and a closed panel is no longer pinned.</summary>
        public static void Toggle(bool shown, bool pinned, out bool open, out bool keepPinned)
        {
            open = !shown;
            keepPinned = pinned && open;
        }

        /// <summary>Whether the panel shows after the page or the recording changed.</summary>
        public static bool Visible(bool pinned, bool inRecord, bool inTest)
        {
            return pinned && !inRecord && !inTest;
        }
    }
}
