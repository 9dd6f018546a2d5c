namespace SolnoLor.MusicalScore.Enums
{
    /// <summary>
    /// How pages follow each other: downwards, to the right, or in two columns.
    /// </summary>
    public enum PagePlacementEnum
    {
        Down,
        Right,
        TwoColumns,
    }
}
