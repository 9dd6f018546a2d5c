/*
 * Groups tied notes of one pitch and sums their lengths. Every note added is pointed back to the
 * tie through its NoteTie.
 */
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.MusicalScore.VoiceData
{
    /// <summary>
    /// Notes of one pitch tied together; the first note sounds for the whole Duration.
    /// </summary>
    public class Tie
    {
        public Tie(Note note)
        {
            addNote(note);
        }

        public List<Note> Notes { get; } = new List<Note>();
        /// <summary>
        /// The constructor adds the first note, so Notes[0] exists from construction on.
        /// </summary>
        public Note StartNote => Notes[0];
        public Pitch Pitch => StartNote.Pitch;

        public Fraction Duration
        {
            get
            {
                // Summed afresh on each read into a new 0/1 fraction. Example: lengths 1/4 and 1/8
                // give 3/8.
                Fraction duration = new Fraction(0, 1, 0, true);
                foreach (Note note in Notes)
                {
                    duration.add(note.Length);
                }
                return duration;
            }
        }

        public void addNote(Note note)
        {
            Notes.Add(note);
            note.NoteTie = this;
        }
    }
}
