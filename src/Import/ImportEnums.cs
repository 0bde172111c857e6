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
        Chosen
    }
}
