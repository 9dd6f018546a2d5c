namespace SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions
{
    /// <summary>
    /// Direction of a continuous dynamic (wedge or words).
    /// </summary>
    public enum ContDynamicEnum
    {
        crescendo,
        diminuendo
    }

    /// <summary>
    /// Octave shift: 8va/8vb (one octave) and 15ma/15mb (two octaves), above or below.
    /// </summary>
    public enum OctaveEnum
    {
        NONE,
        VA8,
        VB8,
        MA15,
        MB15
    }
}
