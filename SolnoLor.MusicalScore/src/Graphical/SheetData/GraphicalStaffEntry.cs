using System.Collections.Generic;
using System.Linq;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.Lyrics;
using SolnoLor.MusicalScore.Graphical.NoteBindingElements;
using SolnoLor.MusicalScore.Graphical.GraphicalInstructions;
using SolnoLor.MusicalScore.Graphical.GraphicalStaffEntryElements;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using MusicalScore = SolnoLor.MusicalScore;

namespace SolnoLor.MusicalScore.Graphical.SheetData
{
    /// <summary>
    /// use this StaffEntry for PS_Implementation
    /// </summary>
    public abstract class GraphicalStaffEntry : GraphicalObject
    {
        /// <summary>
        /// Grace staff entries hang their bounding box under the parent staff entry and share its
        /// vertical container. Other entries hang under the measure, so parentMeasure must then be
        /// non-null.
        /// </summary>
        protected GraphicalStaffEntry(GraphicalMeasure parentMeasure,
                                  SourceStaffEntry sourceStaffEntry = null,
                                  GraphicalStaffEntry staffEntryParent = null) {
            ParentMeasure = parentMeasure;
            GraphicalVoiceEntries = new List<GraphicalVoiceEntry>();
            GraceStaffEntriesBefore = new List<GraphicalStaffEntry>();
            GraceStaffEntriesAfter = new List<GraphicalStaffEntry>();
            SourceStaffEntry = sourceStaffEntry;

            if (staffEntryParent != null) {
                StaffEntryParent = staffEntryParent;
                ParentVerticalContainer = staffEntryParent.ParentVerticalContainer;
                PositionAndShape = new BoundingBox(this, staffEntryParent.PositionAndShape,
                    false);
            } else {
                PositionAndShape = new BoundingBox(this, parentMeasure.PositionAndShape,
                    false);
            }

            // Without a source staff entry, RelInMeasureTimestamp stays null until it is set from
            // outside.
            if (sourceStaffEntry != null) {
                RelInMeasureTimestamp = sourceStaffEntry.Timestamp;
            }
        }

        public GraphicalChordSymbolContainer GraphicalChordContainer { get; set; }
        public GraphicalStaffEntryLink GraphicalLink { get; set; }
        public List<AbstractGraphicalInstruction> GraphicalInstructions { get; } = new List<AbstractGraphicalInstruction>();
        public List<GraphicalTie> GraphicalTies { get; } = new List<GraphicalTie>();

        /// <summary>
        /// used for line breaking calculations, also for up/down-stem direction
        /// </summary>
        public Fraction RelInMeasureTimestamp { get; set; }


        public List<GraphicalLyricEntry> LyricsEntries { get; } = new List<GraphicalLyricEntry>();
        public SourceStaffEntry SourceStaffEntry { get; protected set; }
        public GraphicalMeasure ParentMeasure { get; protected set; }

        public List<GraphicalVoiceEntry> GraphicalVoiceEntries { get; }
        public List<GraphicalStaffEntry> GraceStaffEntriesBefore { get; }
        public List<GraphicalStaffEntry> GraceStaffEntriesAfter { get; }

        /// <summary>
        /// used for specific gracenote related algorithms:
        /// set this if this Staff Entry includes grace notes
        /// </summary>
        public GraphicalStaffEntry StaffEntryParent { get; set; }

        public VerticalGraphicalStaffEntryContainer ParentVerticalContainer { get; set; }

        #region Helper

        /// <summary>
        /// return the absolute Timestamp of this StaffEntry which is its relative Timestamp in the measure plus the absolute 
        /// Timestamp of the parent measure.
        /// </summary>
        public Fraction getAbsoluteTimestamp() {
            // The relative timestamp is added onto wholeMeasure, not onto the measure's own
            // timestamp. If the relative timestamp is null, the result is the measure start.
            var wholeMeasure = Fraction.createFromFraction(ParentMeasure.parentSourceMeasure.AbsoluteTimestamp);
            if (RelInMeasureTimestamp != null) {
                wholeMeasure.add(RelInMeasureTimestamp);
            }
            return wholeMeasure;
        }

        /// <summary>
        /// checks if this staffentry is a the start of a measure. (both timestamp are equal).
        /// </summary>
        public bool isAtMeasureStart() {
            // RelInMeasureTimestamp must be set here; a null value throws.
            return RelInMeasureTimestamp.getExpandedNumerator() == 0;
        }

        /// <summary>
        /// looks for the GraphicalStaffEntry in which the tie ends
        /// </summary>
        /// <returns>the GraphicalStaffEntry in which the tie ends. Return null if this StaffEntry has no tie</returns>
        public GraphicalStaffEntry findEndTieStaffEntry() {
            // Only the last tie in the list is considered. Without ties the result is null.
            if (GraphicalTies.Count == 0)
                return null;
            return GraphicalTies.Last().EndNote.ParentStaffEntry;
        }

        /// <summary>
        /// An entry with no voice entries or no notes counts as only rests.
        /// </summary>
        public bool HasOnlyRests() {
            var onlyRest = true;
            for (var i = 0; i < GraphicalVoiceEntries.Count; i++) {
                var graphicalNoteList = GraphicalVoiceEntries[i].Notes;
                for (var j = 0; j < graphicalNoteList.Count; j++) {
                    var graphicalNote = graphicalNoteList[j];
                    var note = graphicalNote.SourceNote;
                    if (!note.isRest()) {
                        return false;
                    }
                }
            }

            return onlyRest;
    }

        /// <summary>
        /// tries to find a end-tie start slur combination
        /// </summary>
        /// <returns>the end note of the tie</returns>
        public GraphicalNote findEndTieGraphicalNoteFromNoteWithStartingSlur(Note tieNote, Slur slur) {
            // Returns the first note that has any tie and contains the given slur. Notes are
            // scanned in voice entry order.
            for (var i = 0; i < GraphicalVoiceEntries.Count; i++) {
                var graphicalNoteList = GraphicalVoiceEntries[i].Notes;
                for (var j = 0; j < graphicalNoteList.Count; j++) {
                    var graphicalNote = graphicalNoteList[j];
                    var note = graphicalNote.SourceNote;

                    if (note.NoteTie != null && note.NoteSlurs.Contains(slur)) {
                        return graphicalNote;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// tries to find the end tied graphical note of this StaffEntry from a note
        /// </summary>
        /// <param name="tieNote">the starting note of the tie</param>
        /// <returns>the end note of the tie</returns>
        public GraphicalNote findEndTieGraphicalNoteFromNote(Note tieNote) {
            // Rests never end a tie.
            if (tieNote.isRest()) {
                return null;
            }

            for (var i = 0; i < GraphicalVoiceEntries.Count; i++) {
                var graphicalNoteList = GraphicalVoiceEntries[i].Notes;
                for (var j = 0; j < graphicalNoteList.Count; j++) {
                    var graphicalNote = graphicalNoteList[j];
                    var note = graphicalNote.SourceNote;

                    // A match needs the same fundamental note, octave and absolute timestamp.
                    // Accidentals are not compared. Notes without a pitch are skipped.
                    if (note.Pitch != null &&
                        note.Pitch.FundamentalNote == tieNote.Pitch.FundamentalNote &&
                        note.Pitch.Octave == tieNote.Pitch.Octave &&
                        note.getAbsoluteTimestamp() == tieNote.getAbsoluteTimestamp()) {
                        return graphicalNote;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// looks for the graphical note of the Staffentry in which the tie of a graceNote ends
        /// </summary>
        /// <param name="graceNote">the grace note which should be searched in the graphical staffEntries</param>
        /// <returns>the graphicalNote from the graceNote</returns>
        public GraphicalNote findGraphicalNoteFromGraceNote(Note graceNote) {
            // Matching is by reference to the source note, so grace notes are found only among
            // this entry's own voice entries.
            for (var i = 0; i < GraphicalVoiceEntries.Count; i++) {
                var graphicalNoteList = GraphicalVoiceEntries[i].Notes;
                for (var j = 0; j < graphicalNoteList.Count; j++) {
                    var graphicalNote = graphicalNoteList[j];
                    if (graphicalNote.SourceNote == graceNote) {
                        return graphicalNote;
                    }
                }
            }

            return null;
        }

        public GraphicalNote findGraphicalNoteFromNote(Note baseNote) {
            for (var i = 0; i < GraphicalVoiceEntries.Count; i++) {
                var graphicalNoteList = GraphicalVoiceEntries[i].Notes;
                for (var j = 0; j < graphicalNoteList.Count; j++) {
                    var graphicalNote = graphicalNoteList[j];
                    if (graphicalNote.SourceNote == baseNote) {
                        return graphicalNote;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Only the first note of each voice entry is checked, so every voice entry must hold at
        /// least one note. If no entry belongs to the voice, the result is a zero length.
        /// </summary>
        public Fraction getGraphicalNoteDurationFromVoice(Voice voice) {
            for (var i = 0; i < GraphicalVoiceEntries.Count; i++) {
                var graphicalNoteList = GraphicalVoiceEntries[i].Notes;
                if (graphicalNoteList[0].SourceNote.ParentVoiceEntry.ParentVoice == voice) {
                    return graphicalNoteList[0].GraphicalNoteLength;
                }
            }

            return new Fraction(0);
        }

        /// <summary>
        /// Looks for all GraphicalNotes which are part of this staffEntry and belong to one link. These GraphicalNotes are then added in notLinkedNotes-list.
        /// </summary>
        /// <param name="notLinkedNotes">the list to which the GraphicalNotes of this staffEntry are added.</param>
        public void findLinkedNotes(List<GraphicalNote> notLinkedNotes) {
            // Only entries that belong to a link collect anything. Notes whose parent staff entry
            // is a different entry are left out.
            if (SourceStaffEntry != null && SourceStaffEntry.Link != null) {
                for (var i = 0; i < GraphicalVoiceEntries.Count; i++) {
                    var graphicalNoteList = GraphicalVoiceEntries[i].Notes;
                    for (var j = 0; j < graphicalNoteList.Count; j++) {
                        var graphicalNote = graphicalNoteList[j];
                        if (graphicalNote.ParentStaffEntry == this) {
                            notLinkedNotes.Add(graphicalNote);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// looks for the GraphicalNotelist of a specific voiceEntry in this StaffEntry.
        /// </summary>
        /// <param name="voiceEntry">the VoiceEntry to be looked for.</param>
        /// <returns>the noteList of the VoiceEntry. returns null if this StaffEntry doesn't contains the VoiceEntry</returns>
        public List<GraphicalNote> findVoiceEntryGraphicalNotes(VoiceEntry voiceEntry) {
            for (var i = 0; i < GraphicalVoiceEntries.Count; i++) {
                if (GraphicalVoiceEntries[i].ParentVoiceEntry == voiceEntry)
                    return GraphicalVoiceEntries[i].Notes;
            }
            return null;
        }


        /// <summary>
        /// looks for linked VoiceEntries and returns a true when there's one found.
        /// </summary>
        public bool isVoiceEntryPartOfLinkedVoiceEntry(VoiceEntry voiceEntry) {
            // SourceStaffEntry must be non-null. The own source entry is excluded, so true means
            // the voice entry also appears in another linked staff entry.
            if (SourceStaffEntry.Link != null) {
                for (var i = 0; i < SourceStaffEntry.Link.LinkStaffEntries.Count; i++) {
                    var staffEntry = SourceStaffEntry.Link.LinkStaffEntries[i];
                    if (staffEntry.VoiceEntries.Contains(voiceEntry) && staffEntry != SourceStaffEntry) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first voice whose exact type is not LinkedVoice. If there is none, it falls
        /// back to the voice of the first drawn note, which requires at least one voice entry with
        /// a note.
        /// </summary>
        public Voice getMainVoice() {
            for (var i = 0; i < SourceStaffEntry.VoiceEntries.Count; i++) {
                var voiceEntry = SourceStaffEntry.VoiceEntries[i];
                if (voiceEntry.ParentVoice.GetType() != typeof(LinkedVoice)) {
                    return voiceEntry.ParentVoice;
                }
            }
            return GraphicalVoiceEntries[0].Notes[0].SourceNote.ParentVoiceEntry.ParentVoice;
        }

        /// <summary>
        /// calculates the smallest note length of all notes of this staffEntry.
        /// </summary>
        /// <returns>the smallest note length. Lengths of zero are neglected.</returns>
        public Fraction findStaffEntryMinNoteLength() {
            // int.MaxValue is the starting value. It is returned unchanged when every length is
            // zero or there are no notes, so callers get a very large length rather than null.
            var minFraction = new Fraction(int.MaxValue);
            for (var i = 0; i < GraphicalVoiceEntries.Count; i++) {
                var graphicalNoteList = GraphicalVoiceEntries[i].Notes;
                for (var j = 0; j < graphicalNoteList.Count; j++) {
                    var graphicalNote = graphicalNoteList[j];
                    var noteLength = graphicalNote.GraphicalNoteLength;
                    if (noteLength < minFraction && noteLength.getExpandedNumerator() > 0) {
                        minFraction = noteLength;
                    }
                }
            }

            return minFraction;
        }

        /// <summary>
        /// calculates the highest note length of all notes of this staffEntry.
        /// </summary>
        /// <returns> the highest note length. Lengths of zero are neglected.</returns>
        public Fraction findStaffEntryMaxNoteLength() {
            // Returns zero when there are no notes with a non-zero length.
            var maxFraction = new Fraction(0);
            for (var i = 0; i < GraphicalVoiceEntries.Count; i++) {
                var graphicalNoteList = GraphicalVoiceEntries[i].Notes;
                for (var j = 0; j < graphicalNoteList.Count; j++) {
                    var graphicalNote = graphicalNoteList[j];
                    var noteLength = graphicalNote.GraphicalNoteLength;
                    if (noteLength > maxFraction && noteLength.getExpandedNumerator() > 0) {
                        maxFraction = noteLength;
                    }
                }
            }

            return maxFraction;
        }

        /// <summary>
        /// runs through all voiceEntries. Creates a new voiceEntry, if there isn't already one with the given voiceEntry
        /// </summary>
        /// <returns> the graphical voiceEntry</returns>
        public GraphicalVoiceEntry findOrCreateGraphicalVoiceEntryFromVoiceEntry(VoiceEntry voiceEntry) {
            // Matching is by reference to the VoiceEntry. A new PsVoiceEntry is appended, so
            // repeated calls with the same entry return the same object.
            for (var i = 0; i < GraphicalVoiceEntries.Count; i++) {
                if (GraphicalVoiceEntries[i].ParentVoiceEntry == voiceEntry) {
                    return GraphicalVoiceEntries[i];
                }
            }

            GraphicalVoiceEntry graphicalVoiceEntry = new MusicalScore.Graphical.PsImplementation.PsVoiceEntry(voiceEntry, this);
            GraphicalVoiceEntries.Add(graphicalVoiceEntry);

            return graphicalVoiceEntry;
        }

        public GraphicalVoiceEntry findOrCreateGraphicalVoiceEntryFromGraphicalNote(GraphicalNote graphicalNote) {
            GraphicalVoiceEntry graphicalVoiceEntry;
            var gSource = graphicalNote.SourceNote.ParentStaffEntry;
            // When the note's source staff entry is this entry's source, the search matches on the
            // note's parent voice entry. Otherwise it falls back to the general lookup, which also
            // creates the voice entry if missing.
            if (SourceStaffEntry == gSource) {
                for (var i = 0; i < GraphicalVoiceEntries.Count; i++) {
                    if (GraphicalVoiceEntries[i].ParentVoiceEntry == graphicalNote.SourceNote.ParentVoiceEntry) {
                        return GraphicalVoiceEntries[i];
                    }
                }

                graphicalVoiceEntry = new MusicalScore.Graphical.PsImplementation.PsVoiceEntry(graphicalNote.SourceNote.ParentVoiceEntry, this);
                GraphicalVoiceEntries.Add(graphicalVoiceEntry);
            } else {
                graphicalVoiceEntry = findOrCreateGraphicalVoiceEntryFromVoiceEntry(graphicalNote.SourceNote.ParentVoiceEntry);
            }

            return graphicalVoiceEntry;
        }


        #endregion
    }
}
