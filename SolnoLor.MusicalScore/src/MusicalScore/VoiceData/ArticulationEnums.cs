namespace MusicalScore.VoiceData
{
    /// <summary>
    /// Articulations read from MusicXML's articulations, technical and notations elements.
    /// </summary>
    public enum ArticulationEnum
    {
        none,
        accent,
        strongaccent,
        staccato,
        staccatissimo,
        spiccato,
        tenuto,
        fermata,
        breathmark,
        caesura,
        stopped,
        naturalharmonic,
        snappizzicato,
        upbow,
        downbow
    }

    /// <summary>
    /// Where an articulation is drawn relative to the note and the staff.
    /// </summary>
    public enum ArticulationPlacement
    {
        none,
        AboveStaff,
        BelowStaff,
        NearNotehead,
        BesideNote
    }

    /// <summary>
    /// Articulations of one group exclude each other on a voice entry.
    /// </summary>
    public enum ArticulationGraphGroup
    {
        staccato,
        accent,
        bowing,
        fermata,
        breathmark,
        caesura,
        ShortSymbols
    }

    /// <summary>
    /// What an articulation changes in playback.
    /// </summary>
    [System.Flags]
    public enum Modifiers
    {
        none = 0,
        Duration = 1,
        Volume = 2
    }
}
