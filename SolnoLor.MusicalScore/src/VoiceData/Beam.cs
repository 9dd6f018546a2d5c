/*
 * Groups notes under one beam; adding a note also sets that note's NoteBeam to this beam.
 */
using System.Collections.Generic;

namespace SolnoLor.MusicalScore.VoiceData
{
    public class Beam
    {
        public List<Note> Notes { get; set; } = new List<Note>();
        public List<Note> ExtendedNoteList { get; set; } = new List<Note>();


        public Beam()
        {

        }

        /// <summary>
        /// Null is ignored; each note goes into both Notes and ExtendedNoteList, with no duplicate
        /// check.
        /// </summary>
        public void addNoteToBeam(Note note)
        {
            if (note == null) return;
            note.NoteBeam = this;
            Notes.Add(note);
            this.ExtendedNoteList.Add(note);
        }
    }
}
