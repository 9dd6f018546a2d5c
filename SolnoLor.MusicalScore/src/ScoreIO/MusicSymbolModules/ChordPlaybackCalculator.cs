/*
 * Makes chord symbols audible after the sheet has been read by generating hidden playback notes
 * for them. calculate finds the first staff that carries a chord symbol and adds a hidden chord
 * instrument with its own staff and voice. It then walks every vertical container so that each
 * chord on that staff gets a voice entry in the new voice. A chord's notes are generated only when
 * the next chord is reached, because its duration is the time until that next chord; the last
 * chord lasts to the end of the sheet. generateChordNotes builds a semitone pattern from the chord
 * kind, and createInversions, getBestChordDistance and findBestAlternative choose the inversion
 * whose lowest note lies closest to the key's root.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore.Interfaces;

namespace SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules
{
    public class ChordPlaybackCalculator : IAfterSheetReadingModule
    {
        /// <summary>
        /// Handed unchanged to the chord instrument created in calculate.
        /// </summary>
        private IInstrumentController instrumentController;
        private Pitch musicSheetKey = new Pitch(NoteEnum.C, -1, AccidentalEnum.NONE);
        private TransposeCalculator transposeCalculator = new TransposeCalculator();

        public ChordPlaybackCalculator(IInstrumentController instrumentController)
        {
            this.instrumentController = instrumentController;
        }

        /// <summary>
        /// Leaves the sheet untouched when no staff carries a chord symbol. Only chords on the
        /// staff that findChordStaffindex returns are played; chord symbols on other staves produce
        /// no notes.
        /// </summary>
        public void calculate(MusicSheet musicSheet)
        {
            var chordStaffManIndex = findChordStaffindex(musicSheet);
            if (chordStaffManIndex < 0)
                return;
            var chordInstrument = new Instrument(-2, "Chords", instrumentController, musicSheet, null);
            // Visible and Following are switched off here for the instrument and, below, for its
            // voice, so the chords add sound without being shown as notation.
            chordInstrument.Visible = false;
            chordInstrument.Following = false;
            musicSheet.Instruments.Add(chordInstrument);
            var chordSubInstrument = new SubInstrument(chordInstrument);
            chordSubInstrument.IdString = chordInstrument.IdString;
            chordSubInstrument.Volume = 0.8f;
            // The chords play on a nylon-string acoustic guitar at volume 0.8.
            chordSubInstrument.MidiInstrumentId = Common.Enums.MidiInstrument.Acoustic_Guitar_nylon;
            chordInstrument.SubInstruments.Add(chordSubInstrument);
            // The new staff takes the id matching its position at the end of the staff list.
            var chordStaff = new Staff(chordInstrument, 1)
            {
                IdInMusicSheet = musicSheet.Staves.Count
            };
            musicSheet.Staves.Add(chordStaff);
            chordInstrument.Staves.Add(chordStaff);
            var chordVoice = new Voice(chordInstrument, 1);
            chordVoice.Visible = false;
            chordVoice.Following = false;
            chordStaff.Voices.Add(chordVoice);
            chordInstrument.Voices.Add(chordVoice);

            // The old* variables hold the previous chord and its voice entry. That chord's notes
            // stay pending until the next chord supplies its end time.
            ChordSymbolContainer duplicateChordSymbol = null;
            ChordSymbolContainer oldChordSymbol = null;
            VoiceEntry duplicateCordVoiceEntry = null;
            VoiceEntry oldCordVoiceEntry = null;
            foreach (var sourceMeasure in musicSheet.SourceMeasures)
            {
                foreach (var timestampStaffEntries in sourceMeasure.VerticalSourceStaffEntryContainers)
                {
                    SourceStaffEntry newStaffEntry = null;
                    // The staff's IdInMusicSheet is used as an index into StaffEntries, so this
                    // relies on each container's StaffEntries being ordered by staff id.
                    var staffentry = timestampStaffEntries.StaffEntries[chordStaffManIndex];
                    if (staffentry != null && staffentry.ChordContainer != null)
                    {
                        duplicateChordSymbol = staffentry.ChordContainer;
                        newStaffEntry = new SourceStaffEntry(timestampStaffEntries, chordStaff);
                        duplicateCordVoiceEntry = new VoiceEntry(timestampStaffEntries.Timestamp, chordVoice, newStaffEntry);
                        if (oldChordSymbol != null)
                        {
                            // The previous chord lasts for the gap between the two timestamps. For
                            // example, chords at 1/4 and 3/4 give the first chord a duration of
                            // 1/2.
                            var duration = Fraction.minus(
                                duplicateCordVoiceEntry.ParentSourceStaffEntry.VerticalContainerParent
                                    .getAbsoluteTimestamp(),
                                oldCordVoiceEntry.ParentSourceStaffEntry.VerticalContainerParent
                                    .getAbsoluteTimestamp());
                            generateChordNotes(oldChordSymbol, oldCordVoiceEntry, duration);
                        }
                        oldChordSymbol = duplicateChordSymbol;
                        oldCordVoiceEntry = duplicateCordVoiceEntry;
                    }
                    // An entry is appended to every container, and it is null where there is no
                    // chord. This keeps the new staff's position in StaffEntries equal to the
                    // IdInMusicSheet it was given above.
                    timestampStaffEntries.StaffEntries.Add(newStaffEntry);
                }
            }
            var sourceMeasureLast = musicSheet.SourceMeasures.Last();
            // The end of the sheet is the last measure's start plus its duration. For example, a
            // last measure at 3 lasting 1, with the final chord at 7/2, gives that chord 1/2.
            var lastDuration = Fraction.plus(sourceMeasureLast.AbsoluteTimestamp, sourceMeasureLast.Duration);
            var lastTime = oldCordVoiceEntry.ParentSourceStaffEntry.VerticalContainerParent.getAbsoluteTimestamp();
            generateChordNotes(oldChordSymbol, oldCordVoiceEntry, Fraction.minus(lastDuration, lastTime));
        }

        /// <summary>
        /// Adds one note for each pattern entry to chordVoiceEntry, and all of these notes share
        /// the same duration.
        /// </summary>
        private void generateChordNotes(ChordSymbolContainer chordSymbolContainer, VoiceEntry chordVoiceEntry, Fraction duration)
        {
            // The root is rebuilt in octave 0 with its accidental, so the octave stored in the
            // parsed symbol plays no part.
            var rootNote = new Pitch(chordSymbolContainer.RootPitch.FundamentalNote, 0,
                chordSymbolContainer.RootPitch.Accidental);
            var ChordPattern = new List<int>();
            // The pattern holds semitone offsets from the root and always starts with the root
            // itself at 0.
            ChordPattern.Add(0);
            switch (chordSymbolContainer.ChordKind)
            {
                // Triads add a third and a fifth, e.g. major gives 0, 4, 7 and minor gives 0, 3,
                // 7.
                case ChordSymbolEnum.major:
                    ChordPattern.Add(4);
                    ChordPattern.Add(7);
                    break;
                case ChordSymbolEnum.minor:
                    ChordPattern.Add(3);
                    ChordPattern.Add(7);
                    break;
                case ChordSymbolEnum.augmented:
                    ChordPattern.Add(4);
                    ChordPattern.Add(8);
                    break;
                case ChordSymbolEnum.diminished:
                    ChordPattern.Add(3);
                    ChordPattern.Add(6);
                    break;
                // Seventh chords add a fourth member, e.g. dominant gives 0, 4, 7, 10.
                case ChordSymbolEnum.dominant:
                    ChordPattern.Add(4);
                    ChordPattern.Add(7);
                    ChordPattern.Add(10);
                    break;
                case ChordSymbolEnum.majorseventh:
                    ChordPattern.Add(4);
                    ChordPattern.Add(7);
                    ChordPattern.Add(11);
                    break;
                case ChordSymbolEnum.minorseventh:
                    ChordPattern.Add(3);
                    ChordPattern.Add(7);
                    ChordPattern.Add(10);
                    break;
                case ChordSymbolEnum.diminishedseventh:
                    ChordPattern.Add(3);
                    ChordPattern.Add(6);
                    ChordPattern.Add(9);
                    break;
                case ChordSymbolEnum.augmentedseventh:
                    ChordPattern.Add(4);
                    ChordPattern.Add(8);
                    ChordPattern.Add(10);
                    break;
                // Kinds that add no offsets here play the root alone.
                case ChordSymbolEnum.halfdiminished:
                    break;
                case ChordSymbolEnum.majorminor:
                    break;
                case ChordSymbolEnum.majorsixth:
                    break;
                case ChordSymbolEnum.minorsixth:
                    break;
                case ChordSymbolEnum.dominantninth:
                    break;
                case ChordSymbolEnum.majorninth:
                    break;
                case ChordSymbolEnum.minorninth:
                    break;
                case ChordSymbolEnum.dominant11th:
                    break;
                case ChordSymbolEnum.major11th:
                    break;
                case ChordSymbolEnum.minor11th:
                    break;
                case ChordSymbolEnum.dominant13th:
                    break;
                case ChordSymbolEnum.major13th:
                    break;
                case ChordSymbolEnum.minor13th:
                    break;
                case ChordSymbolEnum.suspendedsecond:
                    ChordPattern.Add(2);
                    ChordPattern.Add(7);
                    break;
                case ChordSymbolEnum.suspendedfourth:
                    ChordPattern.Add(5);
                    ChordPattern.Add(7);
                    break;
                case ChordSymbolEnum.Neapolitan:
                    break;
                case ChordSymbolEnum.Italian:
                    break;
                case ChordSymbolEnum.French:
                    break;
                case ChordSymbolEnum.German:
                    break;
                case ChordSymbolEnum.pedal:
                    break;
                // A power chord is root, fifth and octave: 0, 7, 12.
                case ChordSymbolEnum.power:
                    ChordPattern.Add(7);
                    ChordPattern.Add(12);
                    break;
                case ChordSymbolEnum.Tristan:
                    break;
                // Any kind not listed, such as other, plays the root and the fifth.
                default:
                    ChordPattern.Add(7);
                    break;
            }

            var key = chordSymbolContainer.KeyInstruction.getRootPitch();

            // For example, key 0, root 7 and pattern 0, 4, 7 give distances 19, 7 and 5 for the
            // octave shifts up, none and down. The pattern is therefore moved down an octave to
            // -12, -8, -5, at distance 5.
            var ChordDistances = createInversions(key.getHalfTone(), rootNote.getHalfTone(), ChordPattern);
            // The inversions are sorted ascending by distance, so the first one is the closest.
            var best = findBestAlternative(ChordDistances);

            var list = new List<Note>();
            foreach (var pitch in best)
            {
                // Each semitone offset is turned into a concrete pitch by the transpose
                // calculator, relative to rootNote and the chord's key instruction.
                var addNote = transposeCalculator.transposePitch(rootNote, chordSymbolContainer.KeyInstruction, pitch);
                list.Add(new Note(chordVoiceEntry, chordVoiceEntry.ParentSourceStaffEntry, duration, addNote, false, false, Note.NoteHeadShape.NORMAL));
            }
            chordVoiceEntry.Notes.AddRange(list);
        }

        /// <summary>
        /// Creates every inversion of the chord pattern around the root note, each moved to the octave closest to the key.
        /// The inversions are keyed by their semitone distance to the key; an inversion whose distance is already present is skipped.
        /// </summary>
        static SortedList<float, List<int>> createInversions(int key_semitone, int chordRoot_semitone, List<int> defaultChordPattern)
        {
            var chordDistances = new SortedList<float, List<int>>();

            // C# evaluates the key argument before the copy, so getBestChordDistance has already
            // shifted defaultChordPattern by an octave when the copy is taken. The caller's list
            // is changed, and the rotations below start from the shifted values.
            chordDistances.Add(getBestChordDistance(key_semitone, chordRoot_semitone, defaultChordPattern), new List<int>(defaultChordPattern));

            // A pattern of n notes yields n-1 further inversions.
            for (int i = 1; i < defaultChordPattern.Count; i++)
            {
                // Each step rotates the previous arrangement: the highest note drops an octave and
                // becomes the lowest. For example, 0, 4, 7 becomes -5, 0, 4 and then -8, -5, 0.
                var newRoot = defaultChordPattern.Last() - 12;
                for (int j = defaultChordPattern.Count - 1; j > 0; j--)
                {
                    defaultChordPattern[j] = defaultChordPattern[j - 1];
                }
                defaultChordPattern[0] = newRoot;

                // The rotation itself works on defaultChordPattern; only this copy is
                // octave-shifted and stored.
                var newChordPattern = new List<int>(defaultChordPattern);
                var newChordDistance = getBestChordDistance(key_semitone, chordRoot_semitone, newChordPattern);
                // When two inversions tie on distance, the earlier one is kept, because SortedList
                // rejects duplicate keys.
                if (!chordDistances.ContainsKey(newChordDistance))
                {
                    chordDistances.Add(newChordDistance, newChordPattern);
                }
            }
            return chordDistances;
        }

        static float getBestChordDistance(int key_semitone, int chordRoot_semitone, List<int> chord)
        {
            float best = float.MaxValue;
            int octaves = 0;
            // Tries one octave up, no shift and one octave down. The strict comparison keeps the
            // first of equal distances, so ties favour the higher octave.
            for (int i = 1; i >= -1; i--)
            {
                var testdist = Math.Abs(key_semitone - (chordRoot_semitone + chord[0] + 12 * i));
                if (best > testdist)
                {
                    best = testdist;
                    octaves = 12 * i;
                }

            }
            // Shifts the whole chord in place by the chosen octave, so the list passed in is
            // changed as a side effect.
            for (int i = 0; i < chord.Count; i++)
            {
                chord[i] += octaves;
            }
            return best;
        }

        static List<int> findBestAlternative(SortedList<float, List<int>> chordInversions)
        {
            // SortedList keeps its keys ascending, so the first value has the smallest distance.
            // createInversions always adds at least one entry.
            var best = chordInversions.Values.First();
            return best;
        }

        /// <summary>
        /// Scans measures, containers and staff entries in order, and returns the IdInMusicSheet of
        /// the staff holding the first chord symbol met, or -1 when there is none.
        /// </summary>
        private static int findChordStaffindex(MusicSheet musicSheet)
        {
            var staffIndex = -1;
            foreach (var sourceMeasure in musicSheet.SourceMeasures)
            {
                foreach (var verticalSourceStaff in sourceMeasure.VerticalSourceStaffEntryContainers)
                {
                    foreach (var staffEntry in verticalSourceStaff.StaffEntries)
                    {
                        if (staffEntry == null || staffEntry.ChordContainer == null)
                            continue;
                        return staffEntry.ParentStaff.IdInMusicSheet;
                    }
                }
            }
            return staffIndex;
        }
    }
}
