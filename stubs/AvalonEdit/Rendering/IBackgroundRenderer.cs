// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Rendering.IBackgroundRenderer, not the real library.
// Written from how Contours implements it (AxisMotorView's ProgramHeader): a layer and a Draw method.
// This stand-in keeps renderers in TextView.BackgroundRenderers and does not call them.
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Rendering
{
    public interface IBackgroundRenderer
    {
        KnownLayer Layer { get; }

        void Draw(TextView textView, DrawingContext drawingContext);
    }
}
