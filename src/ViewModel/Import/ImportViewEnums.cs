namespace CyreNia.ViewModel.Import
{
    // Which of a file's reading choices the other files copy when they are the same for all.
    public enum TiedField
    {
        None,
        TimeColumn,
        Units,
        FrameRate,
        ImportAt,
        All
    }

    public enum ImportTarget
    {
        NewShow,
        SelectedShow
    }

    // The wizard's steps, in their order.
    public enum ImportStep
    {
        File,
        Time,
        Axes,
        Review
    }

    public enum CheckKind
    {
        None,
        Ok,
        Warning,
        Error
    }

    // What files dropped on the window are for.
    public enum FileDropKind
    {
        None,
        OpenProject,
        Import
    }
}
