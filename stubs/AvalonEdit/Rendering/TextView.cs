// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Rendering.TextView, not the real library.
// Written from how Contours calls it: LineTransformers, BackgroundRenderers, VisualLinesValid,
// VisualLines, ScrollOffset and Redraw(). The text is shown by the editor's text box, so this view keeps
// the transformers and renderers it is given, builds no visual lines (VisualLinesValid is false and
// VisualLines empty) and colours nothing. ScrollOffset is the text box's scroll position.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace ICSharpCode.AvalonEdit.Rendering
{
    public class TextView : FrameworkElement
    {
        private static readonly ReadOnlyCollection<VisualLine> NoLines = new ReadOnlyCollection<VisualLine>(new VisualLine[0]);

        private readonly TextBox box;

        internal TextView(TextBox box)
        {
            this.box = box;
            LineTransformers = new Collection<IVisualLineTransformer>();
            BackgroundRenderers = new Collection<IBackgroundRenderer>();
        }

        public IList<IVisualLineTransformer> LineTransformers { get; }

        public IList<IBackgroundRenderer> BackgroundRenderers { get; }

        public bool VisualLinesValid
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Empty though VisualLinesValid is false; AvalonEdit throws VisualLinesInvalidException
        /// here while the lines are not valid.
        /// </summary>
        public ReadOnlyCollection<VisualLine> VisualLines
        {
            get
            {
                return NoLines;
            }
        }

        public Vector ScrollOffset
        {
            get
            {
                return new Vector(box.HorizontalOffset, box.VerticalOffset);
            }
        }

        public void Redraw()
        {
            InvalidateVisual();
        }
    }
}
