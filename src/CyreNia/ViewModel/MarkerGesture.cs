namespace CyreNia.ViewModel
{
    /// <summary>
    /// One press on the point editor's chart, shared by its markers: a click selects a marker only when it
    /// was pressed on that marker and nothing was dragged.
    /// </summary>
    public class MarkerGesture
    {
        private RecordedMarker pressed;
        private bool dragged;

        /// <summary>A press on the chart starts a new gesture.</summary>
        public void Begin()
        {
            pressed = null;
            dragged = false;
        }

        /// <summary>The press landed on a marker.</summary>
        public void PressedOn(RecordedMarker marker)
        {
            pressed = marker;
        }

        /// <summary>A marker was dragged during the gesture.</summary>
        public void Drag()
        {
            dragged = true;
        }

        /// <summary>Whether the click on a marker selects it: nothing was dragged, and no other marker was pressed.</summary>
        public bool ClickCounts(RecordedMarker marker)
        {
            return !dragged && (pressed == null || ReferenceEquals(pressed, marker));
        }
    }
}
