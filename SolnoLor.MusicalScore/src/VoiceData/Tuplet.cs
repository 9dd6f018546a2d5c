using System.Collections.Generic;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.MusicalScore.VoiceData
{
    /// <summary>
    /// A tuplet (e.g. a triplet, TupletLabelNumber 3): its notes grouped by voice entry, with the
    /// written (type) length of each group.
    /// </summary>
    public class Tuplet
    {
        public Tuplet(int tupletLabelNumber)
        {
            TupletLabelNumber = tupletLabelNumber;
        }

        public int TupletLabelNumber { get; set; }
        public List<List<Note>> Notes { get; } = new List<List<Note>>();
        public List<Fraction> Fractions { get; } = new List<Fraction>();

        /// <summary>
        /// Index of the note group that holds the note, -1 if the note is not in the tuplet.
        /// </summary>
        public int getNoteIndex(Note note)
        {
            return Notes.FindIndex(group => group.Contains(note));
        }
    }
}
