using CyreNia.Localization;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// The connections summary in the main window: the words and the level for so many axes connected out of so many.
    /// </summary>
    public static class ConnectionSummaryRule
    {
        public static string Text(int connected, int total)
        {
            if (total <= 0)
            {
                return UIStrings.ConnectionSummaryNoAxes;
            }
            return string.Format(UIStrings.ConnectionSummary, connected, total);
        }

        public static ConnectionLevel Level(int connected, int total)
        {
            if (total <= 0 || connected <= 0)
            {
                return ConnectionLevel.None;
            }
            return connected >= total ? ConnectionLevel.All : ConnectionLevel.Some;
        }
    }
}
