using System.Collections.Generic;
using System.Windows.Media;
using CyreNia.Import;

namespace CyreNia.ViewModel.Import
{
    /// <summary>
    /// What the preview card shows, whoever fills it: the import's preview of the files, or a
    /// version the AI wrote. A time plot of the takes, the path of an axis group in 2-D or 3-D, or
    /// a picture of a trace, with the choice between them.
    /// </summary>
    public interface IPreviewCardSource
    {
        string PreviewTitle { get; }
        string PreviewCaption { get; }
        string PreviewPathCaption { get; }
        string PreviewTraceCaption { get; }
        IList<PreviewSeries> Preview { get; }
        double PreviewEndMs { get; }
        PreviewPath PreviewPath { get; }
        ImageSource PreviewTraceImage { get; }
        IList<PathCameraChoice> PreviewCameras { get; }
        PathCameraChoice PreviewCamera { get; set; }
        bool CanShowPath { get; }
        bool CanShowTrace { get; }
        bool HasPreviewChoice { get; }
        bool PreviewTimeChosen { get; set; }
        bool PreviewPathChosen { get; set; }
        bool PreviewTraceChosen { get; set; }
        bool ShowsTime { get; }
        bool ShowsPath { get; }
        bool ShowsPath3D { get; }
        bool ShowsTrace { get; }
    }
}
