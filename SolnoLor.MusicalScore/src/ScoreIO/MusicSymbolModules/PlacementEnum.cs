namespace SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules
{
    /// <summary>
    /// Placement of a symbol above or below the staff (MusicXML placement attribute).
    /// </summary>
    public enum PlacementEnum
    {
        Above,
        Below,
        below = Below
    }
}
