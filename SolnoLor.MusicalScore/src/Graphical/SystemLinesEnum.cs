namespace SolnoLor.MusicalScore.Graphical
{
    /// <summary>
    /// Barline types drawn between or after measures.
    /// </summary>
    public enum SystemLinesEnum
    {
        SingleThin,
        DoubleThin,
        ThinBold,
        BoldThinDots,
        DotsThinBold,
        DotsBoldBoldDots,
    }

    /// <summary>
    /// Whether a system line stands at the begin or at the end of its measure.
    /// </summary>
    public enum SystemLinePosition
    {
        MeasureBegin,
        MeasureEnd,
    }
}
