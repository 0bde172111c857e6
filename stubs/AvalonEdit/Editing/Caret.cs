// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Editing.Caret, not the real library.
// Written from how Contours calls it: CaretBrush, which is the caret colour of the editor's text box.
using System.Windows.Controls;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Editing
{
    public sealed class Caret
    {
        private readonly TextBox box;

        internal Caret(TextBox box)
        {
            this.box = box;
        }

        public Brush CaretBrush
        {
            get
            {
                return box.CaretBrush;
            }
            set
            {
                box.CaretBrush = value;
            }
        }
    }
}
