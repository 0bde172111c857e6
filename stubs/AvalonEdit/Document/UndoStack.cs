// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Document.UndoStack, not the real library.
// Written from how Contours calls it: ClearAll() after the text is filled in. The editor that shows the
// document clears its own undo history when asked.
using System;

namespace ICSharpCode.AvalonEdit.Document
{
    public sealed class UndoStack
    {
        internal UndoStack()
        {
        }

        internal event EventHandler Cleared;

        public void ClearAll()
        {
            EventHandler handler = Cleared;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
