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
        DEBUG1,
        DEBUG2,
        DEBUG3,
        NORMAL = Normal,
        DEFAULT = Normal,
        // The pitch-monitoring ratings, from poor to good, are drawn with the feedback styles.
        halfImpaired = FEEDBACK_NOTFOUND,
        impaired = FEEDBACK_OK,
        veryImpaired = FEEDBACK_FEEDBACKVALID
    }
}
