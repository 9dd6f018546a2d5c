namespace SolnoLor.MusicalScore.VoiceData.Instructions
{
    /// <summary>
    /// Kinds of repeat and jump markings: bar line repeats, endings and the worded jumps.
    /// </summary>
    public enum RepetitionInstructionEnum
    {
        StartLine,
        ForwardJump,
        BackJumpLine,
        Ending,
        DaCapo,
        DalSegno,
        Fine,
        ToCoda,
        DalSegnoAlFine,
        DaCapoAlFine,
        DalSegnoAlCoda,
        DaCapoAlCoda,
        Coda,
        Segno
    }

    /// <summary>
    /// Whether a repetition instruction stands at the begin or the end of its measure.
    /// </summary>
    public enum AlignmentType
    {
        Begin,
        End
    }

    /// <summary>
    /// Mode of a key signature; the member names are MusicXML's mode words.
    /// </summary>
    public enum KeyEnum
    {
        major,
        minor,
        none,
        dorian,
        phrygian,
        lydian,
        mixolydian,
        aeolian,
        ionian,
        locrian,
        MAJOR = major,
        Major = major,
        MINOR = minor
    }

    /// <summary>
    /// Clef signs as MusicXML writes them.
    /// </summary>
    public enum ClefEnum
    {
        G,
        F,
        C,
        percussion,
        TAB
    }

    /// <summary>
    /// Symbol drawn for a time signature instead of its numbers.
    /// </summary>
    public enum RhythmSymbolEnum
    {
        NONE,
        COMMON,
        CUT,
        Normal = NONE,
        Common = COMMON,
        Cut = CUT
    }

    /// <summary>
    /// Kind of a technical instruction attached to a voice entry.
    /// </summary>
    public enum TechnicalInstructionType
    {
        Fingering
    }
}
