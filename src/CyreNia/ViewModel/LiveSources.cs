namespace CyreNia.ViewModel
{
    /// <summary>
    /// Which live positions the views follow in a mode of the main window and of the Create page.
    /// </summary>
    public static class LiveSources
    {
        /// <summary>The test run on the Test page, a take being recorded elsewhere, and none otherwise.</summary>
        public static LiveSource? For(Modes mode, CreateModes createMode)
        {
            if (mode == Modes.Test)
            {
                return LiveSource.Test;
            }
            if (createMode == CreateModes.Record)
            {
                return LiveSource.Record;
            }
            return null;
        }
    }
}
