// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Document.TextDocument, not the real library.
// Written from how Contours calls it: Text, TextLength, LineCount, GetLineByNumber and UndoStack.
// It holds the text itself; lines end at "\r\n", "\n" or "\r", as the editor's text box writes them.
using System;
using System.Collections.Generic;

namespace ICSharpCode.AvalonEdit.Document
{
    public sealed class TextDocument
    {
        private string text = string.Empty;
        private List<int> lineStarts;

        public TextDocument()
        {
            UndoStack = new UndoStack();
        }

        // Raised when Text is set from outside the editor that shows the document.
        internal event EventHandler Changed;

        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                if (Take(value))
                {
                    EventHandler handler = Changed;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                }
            }
        }

        public int TextLength
        {
            get
            {
                return text.Length;
            }
        }

        // An empty document has one (empty) line.
        public int LineCount
        {
            get
            {
                return LineStarts().Count;
            }
        }

        public UndoStack UndoStack { get; }

        public DocumentLine GetLineByNumber(int number)
        {
            List<int> starts = LineStarts();
            if (number < 1 || number > starts.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(number), number, "Value must be between 1 and " + starts.Count);
            }
            int offset = starts[number - 1];
            int end = offset;
            while (end < text.Length && text[end] != '\r' && text[end] != '\n')
            {
                end++;
            }
            return new DocumentLine(number, offset, end - offset);
        }

        // Takes the text as the editor has it; says whether it changed.
        internal bool Take(string value)
        {
            string now = value ?? string.Empty;
            if (string.Equals(now, text, StringComparison.Ordinal))
            {
                return false;
            }
            text = now;
            lineStarts = null;
            return true;
        }

        private List<int> LineStarts()
        {
            if (lineStarts == null)
            {
                var starts = new List<int> { 0 };
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '\r')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '\n')
                        {
                            i++;
                        }
                        starts.Add(i + 1);
                    }
                    else if (c == '\n')
                    {
                        starts.Add(i + 1);
                    }
                }
                lineStarts = starts;
            }
            return lineStarts;
        }
    }
}
