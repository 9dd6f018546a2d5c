namespace SolnoLor.MusicalScore.Graphical.Rendering
{
    /// <summary>
    /// Fill and line styles. Drawing code passes a style as its int position, and the canvas makes
    /// one paint per member in this order from ColorMapper.ColorsDict: 0 is black, 7 the start and
    /// end markers, 9 to 11 the debug outlines, 14 the staff activity bar.
    /// </summary>
    public enum RenderStyle
    {
        BlackFill,
        WhiteFill,
        GreyTransparentFill,
        HighlightFill,
        MeasureErrorFill,
        Selected,
        ScrollIndicator,
        StartEndMarker,
        SplitScreenDivision,
        DebugColor1,
        DebugColor2,
        DebugColor3,
        FollowingCursor,
        AlternativeFollowingCursor,
        playback,
        pause,
        PlaybackCursor,
        PelledexWatermark,
        Bumper,
        SelectionBumper,
        SelectionSupportingStaff,
        Mirrored,
    }
}
