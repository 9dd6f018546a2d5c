using System.Collections;

namespace SolnoLor.Midi.File
{
    /// <summary>
    /// The tracks of a midi file in file order, with the ticks per quarter note.
    /// </summary>
    public class Sequence
    {
        /// <summary>
        /// Ticks per quarter note.
        /// </summary>
        public int Division { get; }

        /// <summary>
        /// The tracks as TrackInfo items.
        /// </summary>
        public ArrayList GetTracks { get; } = new ArrayList();

        public Sequence(int division)
        {
            Division = division;
        }

        public class TrackInfo
        {
            public Track trk;

            public TrackInfo(Track track)
            {
                trk = track;
            }
        }
    }
}
