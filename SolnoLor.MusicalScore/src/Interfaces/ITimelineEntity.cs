namespace SolnoLor.MusicalScore.Interfaces
{
    /// <summary>
    /// Something placed on the iteration timeline of a sheet: a vertical staff entry container
    /// or an audio sample (slice) synchronised to the sheet.
    /// </summary>
    public interface ITimelineEntity
    {
    }
}
