// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Rendering.VisualLineElementTextRunProperties, not the
// real library. Written from how Contours calls it: SetForegroundBrush, which is kept and draws nothing.
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Rendering
{
    public class VisualLineElementTextRunProperties
    {
        internal VisualLineElementTextRunProperties()
        {
        }

        public Brush ForegroundBrush { get; private set; }

        public void SetForegroundBrush(Brush foregroundBrush)
        {
            ForegroundBrush = foregroundBrush;
        }
    }
}
