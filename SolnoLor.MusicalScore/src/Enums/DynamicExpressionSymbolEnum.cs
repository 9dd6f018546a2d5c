namespace SolnoLor.MusicalScore.Enums
{
    /// <summary>
    /// The letters that dynamic markings are built from; each has its own glyph.
    /// </summary>
    public enum DynamicExpressionSymbolEnum
    {
        p,
        f,
        s,
        z,
        m,
        r
    }
}
