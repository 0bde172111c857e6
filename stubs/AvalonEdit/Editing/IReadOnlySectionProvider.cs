// Stand-in for AvalonEdit's ICSharpCode.AvalonEdit.Editing.IReadOnlySectionProvider, not the real library.
// Written from how Contours implements it (AxisMotorView's ProgramHeader): where text may be inserted,
// and which parts of a stretch may be deleted.
using System.Collections.Generic;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Editing
{
    public interface IReadOnlySectionProvider
    {
        bool CanInsert(int offset);

        IEnumerable<ISegment> GetDeletableSegments(ISegment segment);
    }
}
