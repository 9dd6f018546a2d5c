namespace SolnoLor.MusicalScore.Interfaces
{
    /// <summary>
    /// Marks score elements that change how notes are played back.
    /// </summary>
    public interface IPlayable
    {
    }
}
