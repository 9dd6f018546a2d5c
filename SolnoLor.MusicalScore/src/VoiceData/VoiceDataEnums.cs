namespace SolnoLor.MusicalScore.VoiceData
{
    /// <summary>
    /// Chord kinds as MusicXML's harmony kind words, without their hyphens.
    /// </summary>
    public enum ChordSymbolEnum
    {
        major,
        minor,
        augmented,
        diminished,
        dominant,
        majorseventh,
        minorseventh,
        diminishedseventh,
        augmentedseventh,
        halfdiminished,
        majorminor,
        majorsixth,
        minorsixth,
        dominantninth,
        majorninth,
        minorninth,
        dominant11th,
        major11th,
        minor11th,
        dominant13th,
        major13th,
        minor13th,
        suspendedsecond,
        suspendedfourth,
        Neapolitan,
        Italian,
        French,
        German,
        pedal,
        power,
        Tristan,
        other,
        none
    }

    /// <summary>
    /// What a chord degree does to the chord (MusicXML degree-type).
    /// </summary>
    public enum ChordDegreeText
    {
        add,
        alter,
        subtract
    }

    /// <summary>
    /// Ornaments that playback can expand into notes.
    /// </summary>
    public enum OrnamentEnum
    {
        Trill,
        Turn,
        InvertedTurn,
        DelayedTurn,
        DelayedInvertedTurn,
        Mordent,
        InvertedMordent
    }

    /// <summary>
    /// Beam values of a note (MusicXML begin/end/forward hook/backward hook).
    /// </summary>
    public enum BeamEnum
    {
        BeamBegin,
        BeamEnd,
        BeamForward,
        BeamBackward
    }
}
