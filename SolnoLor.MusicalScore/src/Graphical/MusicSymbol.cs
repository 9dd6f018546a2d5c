namespace SolnoLor.MusicalScore.Graphical
{
    /// <summary>
    /// Glyphs of the music font. FontInfo gives each member the character 33 + its position and
    /// reads its row of scale, anchor and margin tables in this order, so a member's place here
    /// decides its glyph and size: digits take the rows of height 2, black, white and round heads,
    /// accidentals, the dot and the octave marks rows of height 1, clefs and rests rows of height 3.
    /// </summary>
    public enum MusicSymbol
    {
        Unused_first_Symbol, Octave8ShiftUp, G_CLEF, F_CLEF, C_CLEF, WHOLE_REST,
        HALF_REST, QUARTER_REST, EIGHTH_REST, SIXTEENTH_REST, COMMON_TIME, CUT_TIME,
        NOTE_FLAG, GLISSANDO, BREVE, ROUND_HEAD, WHITE_HEAD, XHead,
        TriangleBlackHead, NoteEigthUp, NoteEigthDown, NoteSixteenthUp, NoteSixteenthDown, NoteThirtysecondUp,
        NoteThirtysecondDown, NoteSixtyFourthUp, NoteSixtyFourthDown, XCircleHead, DiamondBlackHead, DiamondWhiteHead,
        BLACK_HEAD, ZERO, ONE, TWO, THREE, FOUR,
        FIVE, SIX, SEVEN, EIGHT, NINE, DOUBLE_FLAT,
        FLAT, NATURAL, SHARP, DOUBLE_SHARP, DOT, ARPEGGIO,
        TriangleWhiteHead, FERMATA, INVERTED_FERMATA, BREVE_REST, THIRTYSECOND_REST, SIXTYFOURTH_REST,
        RestWhole, TENUTO, MARCATO, MARCATISSIMO, EditPen, NoSound,
        PitchRecordingSymbol, OFFSET_NOTATION, INVERTED_MARCATISSIMO, SPICCATO, LEFTHAND_PIZZICATO, NATURAL_HARMONIC,
        SNAP_PIZZICATO, DOWN_BOW, P, M, UP_BOW, F,
        BREATH_MARK, Caesura, Octave15ShiftUp, S, Z, Octave8ShiftDown,
        CombinedTimeCommon, CombinedTimeCut, DotSpritz, SEGNO, CODA, TURN,
        R, INVERTED_TURN, MORDENT, ACCENT, STACCATO, STACCATISSIMO,
        Octave15ShiftDown, TRILL,
    }
}
