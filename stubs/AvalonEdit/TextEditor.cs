// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.TextEditor, not the real library.
// Written from how Contours calls it (AxisMotorView): Document, TextArea, CaretOffset, SyntaxHighlighting,
// Select, ScrollToLine, TextChanged and IsReadOnly. It is a plain WPF control around
// a TextBox (inside its TextArea): the text typed there and the text set through Document are the same
// text, and TextChanged is raised whenever it changes. The syntax highlighting is kept and colours nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : Control
    {
        private readonly TextDocument document;
        private readonly TextArea textArea;
        private readonly TextBox box;
        private bool pushing;

        static TextEditor()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TextEditor), new FrameworkPropertyMetadata(typeof(TextEditor)));
            FocusableProperty.OverrideMetadata(typeof(TextEditor), new FrameworkPropertyMetadata(false));
        }

        public TextEditor()
        {
            document = new TextDocument();
            textArea = new TextArea();
            box = textArea.Box;
            Follow(Control.ForegroundProperty);
            Follow(Control.BackgroundProperty);
            Follow(Control.FontFamilyProperty);
            Follow(Control.FontSizeProperty);
            box.TextChanged += Box_TextChanged;
            document.Changed += Document_Changed;
            document.UndoStack.Cleared += UndoStack_Cleared;
            AddVisualChild(textArea);
            AddLogicalChild(textArea);
        }

        // Raised after the text changed, typed or set.
        public event EventHandler TextChanged;

        public TextDocument Document
        {
            get
            {
                return document;
            }
        }

        public TextArea TextArea
        {
            get
            {
                return textArea;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return box.IsReadOnly;
            }
            set
            {
                box.IsReadOnly = value;
            }
        }

        public int CaretOffset
        {
            get
            {
                return box.CaretIndex;
            }
            set
            {
                box.CaretIndex = Math.Max(0, Math.Min(value, box.Text.Length));
            }
        }

        public IHighlightingDefinition SyntaxHighlighting { get; set; }

        public void Select(int start, int length)
        {
            box.Select(start, length);
        }

        // Lines are one-based.
        public void ScrollToLine(int line)
        {
            int count = box.LineCount;
            if (count > 0)
            {
                box.ScrollToLine(Math.Max(0, Math.Min(line - 1, count - 1)));
            }
        }

        protected override int VisualChildrenCount
        {
            get
            {
                return 1;
            }
        }

        protected override IEnumerator LogicalChildren
        {
            get
            {
                return new List<object> { textArea }.GetEnumerator();
            }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            return textArea;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            textArea.Measure(constraint);
            return textArea.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            textArea.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        // The text box shows the editor's colours and font rather than its own style's.
        private void Follow(DependencyProperty property)
        {
            box.SetBinding(property, new Binding { Source = this, Path = new PropertyPath(property) });
        }

        private void Box_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!pushing)
            {
                document.Take(box.Text);
            }
            EventHandler handler = TextChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void Document_Changed(object sender, EventArgs e)
        {
            pushing = true;
            try
            {
                box.Text = document.Text;
            }
            finally
            {
                pushing = false;
            }
        }

        // Turning undo off and on empties the text box's undo history.
        private void UndoStack_Cleared(object sender, EventArgs e)
        {
            box.IsUndoEnabled = false;
            box.IsUndoEnabled = true;
        }
    }
}
