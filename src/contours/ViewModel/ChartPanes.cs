namespace CyreNia.ViewModel
{
    // Rules for the Settings tray's two pane checkboxes.
    public static class ChartPanes
    {
        // Whether a pane currently shows given the tray's settings and the editing state
        // (true: a speed edit is open, false: a position edit is open, null: no edit).
        // Editing forces the editing pane on regardless of its setting. With neither pane
        // wanted and nothing editing, the position pane stays up.
        public static bool ShowsPosition(bool position, bool speed, bool? editingSpeed)
        {
            // With neither pane wanted and a speed edit open this is false, so the fallback gives
            // way to the speed pane.
            return position || editingSpeed == false || (speed == false && (editingSpeed ?? false) == false);
        }

        /// <summary>
        /// Speed has no fallback: it shows only when wanted or while a speed edit is open.
        /// </summary>
        public static bool ShowsSpeed(bool position, bool speed, bool? editingSpeed)
        {
            return speed || (editingSpeed ?? false);
        }

        // Position may be changed only while Speed shows and no position edit is open.
        public static bool CanChangePosition(bool speed, bool? editingSpeed)
        {
            // A null editingSpeed (no edit) counts as allowed here.
            return speed && editingSpeed != false;
        }

        // Speed may be changed only while Position shows and no speed edit is open.
        public static bool CanChangeSpeed(bool position, bool? editingSpeed)
        {
            return position && (editingSpeed ?? false) == false;
        }
    }
}
