namespace SolnoLor.MusicalScore.Graphical.NoteElements
{
    /// <summary>
    /// Direction of a note stem.
    /// </summary>
    public enum StemEnum
    {
        StemUndefined,
        StemUp,
        StemDown,
        StemNone,
        StemDouble,
        up = StemUp,
        down = StemDown,
    }

    /// <summary>
    /// Accidental sign drawn before a note, in a key or above and below an ornament. The members
    /// that AccidentalEnum also has carry its values (the shift in semitones), so a cast between
    /// the two keeps their meaning; NONE is 0, the default.
    /// </summary>
    public enum AccEnum
    {
        FLATFLAT = -2,
        FLAT = -1,
        NONE = 0,
        SHARP = 1,
        DOUBLESHARP = 2,
        NATURAL,
        NATURALSHARP,
        NATURALFLAT,
        SHARPSHARP,
    }
}
