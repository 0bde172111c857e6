namespace CyreNia.Import
{
    public enum ImportErrorKind
    {
        NotANumber,
        Missing
    }

    public enum LengthOption
    {
        Leave,
        FillStart,
        FillEnd
    }

    public enum MatchKind
    {
        Skip,
        ByName,
        ByPosition,
        Chosen,
        /// <summary>
        /// None and Matched are other names for Skip and Chosen, so printing a stored value may
        /// show either name.
        /// </summary>
        None = Skip,
        Matched = Chosen
    }

    // How a file's time column counts; Seconds is what a file reads as until its header says otherwise.
    public enum TimeUnits
    {
        Seconds,
        Milliseconds,
        Frames
    }

    public enum TimeProblem
    {
        None,
        TooFewRows,
        Missing,
        NotIncreasing,
        Uneven
    }
}
