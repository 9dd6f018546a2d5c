namespace SolnoLor.MusicalScore.MusicSource
{
    /// <summary>
    /// A section of the piece that the part manager plays through (a repetition).
    /// </summary>
    public abstract class PartListEntry
    {
        protected PartListEntry(MusicSheet musicSheet)
        {
            this.musicSheet = musicSheet;
        }

        protected readonly MusicSheet musicSheet;
    }

    /// <summary>
    /// Maps a part of the source to the unrolled piece; the iterator keeps one as its position.
    /// </summary>
    public class MappingSourceMusicPart
    {
    }
}
