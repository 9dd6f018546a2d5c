namespace MusicalScore.Enums
{
    /// <summary>
    /// Display and recognition state of a note (playback, feedback, score following, IPM).
    /// </summary>
    public enum NoteState
    {
        Normal,
        PLAYED,
        NOTE_SELECTED,
        FEEDBACK_OK,
        FEEDBACK_NOTFOUND,
        FEEDBACK_NOTVALID,
        FEEDBACK_FEEDBACKVALID,
        Recognized,
        Unrecognized,
        BeingPlayed_ByMostLikelyOtherScoreVoice,
        halfImpaired,
        impaired,
        veryImpaired,
        DEBUG1,
        DEBUG2,
        DEBUG3,
        NORMAL = Normal,
        DEFAULT = Normal
    }
}
