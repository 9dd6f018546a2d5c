/*
 * Holds one timed entry of a voice: its notes, articulations, technical instructions, lyrics,
 * grace entries and stem settings. It can also expand an ornament on the entry into a list of
 * short playable entries. Construction links the entry into its parent staff entry's VoiceEntries
 * list, and the grace-entry setters pass this entry's parent staff entry down to each grace entry.
 * setArticulations replaces the articulation list and caches the last articulation of each kind,
 * so the cached properties are only current after that call. createVoiceEntriesForOrnament reads
 * the ornament, splits the first note's length into fractions and emits new single-note entries
 * through two helper methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MusicalScore.VoiceData;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.NoteElements;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.MusicalScore.VoiceData.Lyrics;

namespace SolnoLor.MusicalScore.VoiceData
{
    public class VoiceEntry
    {
        /// <summary>
        /// Backing fields for the grace-entry properties. They start null and are only filled
        /// through the setters, so the getters return null until a list has been assigned.
        /// </summary>
        private List<VoiceEntry> graceVoiceEntriesBefore;
        private List<VoiceEntry> graceVoiceEntriesAfter;

        /// <summary>
        /// A list of notes belonging to this voice entry.
        /// In most cases this list will contain exacty one note. In cases of chord symbols there can be more then one note belonging to one voice entry.
        /// </summary>
        public List<Note> Notes { get; } = new List<Note>();

        public List<Articulation> Articulations { get; private set; } = new List<Articulation>();

        public List<TechnicalInstruction> TechnicalInstructions { get; } = new List<TechnicalInstruction>();

        public Dictionary<int, LyricsEntry> LyricsEntries { get; } = new Dictionary<int, LyricsEntry>();

        public List<int> ArpeggiosNotesIndices { get; } = new List<int>();
        public StemEnum WantedStemDirection { get; set; } = StemEnum.StemUndefined;
        public StemEnum WantedStemDirectionXml { get; set; } = StemEnum.StemUndefined;
        public StemEnum StemDirection { get; set; } = StemEnum.StemUndefined;

        /// <summary>
        /// Parent voice and staff entry are optional. When a staff entry is given, the new entry
        /// adds itself to that staff entry's VoiceEntries, and the Contains check keeps it from
        /// being listed twice. Without a staff entry, nothing links the entry to a staff, as
        /// happens for the neighbour notes made by createAlteratedVoiceEntry.
        /// </summary>
        public VoiceEntry(Fraction timestamp,
            Voice parentVoice = null,
            SourceStaffEntry parentStaffEntry = null,
            bool isGrace = false,
            bool hasGraceSlash = false)
        {
            Timestamp = timestamp;
            ParentVoice = parentVoice;
            ParentSourceStaffEntry = parentStaffEntry;
            IsGrace = isGrace;
            HasGraceSlash = hasGraceSlash;
            if (parentStaffEntry != null)
            {
                var voiceEntries = parentStaffEntry.VoiceEntries;
                if (!voiceEntries.Contains(this))
                {
                    voiceEntries.Add(this);
                }
            }
        }

        public bool IsGrace { get; private set; }



        public bool HasGraceSlash { get; private set; }


        public SourceStaffEntry ParentSourceStaffEntry { get; private set; }

        public Voice ParentVoice { get; }

        public PsVoiceEntry PsVoiceEntry { get; set; }

        public Fraction Timestamp { get; set; }

        public bool SpecialPlaying { get; private set; }


        public Articulation StaccatoOrTenuto { get; private set; }


        public Articulation Accent { get; private set; }


        public Articulation Fermata { get; private set; }


        /// <summary>
        /// Setting the list stamps this entry's current ParentSourceStaffEntry onto every grace
        /// entry in it. The list is enumerated at once, so assigning null throws
        /// NullReferenceException.
        /// </summary>
        public List<VoiceEntry> GraceVoiceEntriesBefore
        {
            get => graceVoiceEntriesBefore;
            set
            {
                graceVoiceEntriesBefore = value;
                foreach (VoiceEntry v in graceVoiceEntriesBefore)
                {
                    v.ParentSourceStaffEntry = ParentSourceStaffEntry;
                }
            }
        }

        /// <summary>
        /// Works like GraceVoiceEntriesBefore: each entry in the assigned list receives this
        /// entry's ParentSourceStaffEntry, and a null list throws in the loop.
        /// </summary>
        public List<VoiceEntry> GraceVoiceEntriesAfter
        {
            get => graceVoiceEntriesAfter;
            set
            {
                graceVoiceEntriesAfter = value;
                foreach (VoiceEntry v in graceVoiceEntriesAfter)
                {
                    v.ParentSourceStaffEntry = ParentSourceStaffEntry;
                }
            }
        }

        /// <summary>
        /// Replaces the list and recomputes StaccatoOrTenuto, Accent, Fermata, DurationModifier and
        /// VolumeModifier from it; adding to Articulations directly leaves those cached values
        /// stale. Each cache takes the last matching articulation, so for [staccato A, accent B,
        /// staccato C] StaccatoOrTenuto is C and Accent is B. A group with no match yields null,
        /// and a null list makes LastOrDefault throw ArgumentNullException.
        /// </summary>
        public void setArticulations(List<Articulation> articulations)
        {
            Articulations = articulations;
            StaccatoOrTenuto =
                Articulations.LastOrDefault(a => a.GraphGroupId == ArticulationGraphGroup.staccato);
            Accent = Articulations.LastOrDefault(a => a.GraphGroupId == ArticulationGraphGroup.accent);
            Fermata = Articulations.LastOrDefault(a => a.GraphGroupId == ArticulationGraphGroup.fermata);
            DurationModifier = Articulations.LastOrDefault(a => a.IsDurationModifier);
            VolumeModifier = Articulations.LastOrDefault(a => a.IsVolumeModifier);
            SpecialPlaying = DurationModifier != null || VolumeModifier != null;
            // Gives every articulation in the new list a back-reference to its owning entry.
            foreach (Articulation a in Articulations)
            {
                a.VoiceEntry = this;
            }
        }


        public OrnamentContainer OrnamentContainer { get; set; }

        /// <summary>
        /// If the voiceEntry has a tie then true, false otherwise
        /// </summary>
        /// <returns>True if it owns one note which has a tie</returns>
        public bool hasTie()
        {
            return Notes.Any(n => n.NoteTie != null);
        }


        /// <summary>
        /// If the voiceEntry has a slur then true, false otherwise
        /// </summary>
        /// <returns>True if it owns one note which has one or multiple slurs</returns>
        public bool hasSlur()
        {
            return Notes.Any(n => n.NoteSlurs.Count > 0);
        }


        /// <summary>
        /// If the voiceEntry has a starting slur then true, false otherwise
        /// </summary>
        /// <returns>True if it owns one note which has a slur for which it is the starting note</returns>
        public bool hasStartingSlur()
        {
            foreach (Note note in Notes)
            {
                foreach (Slur s in note.NoteSlurs)
                {
                    // A slur counts only on the note it starts from; notes that end a slur or lie
                    // under one do not count, so the loops keep searching.
                    if (s.StartNote == note)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        #region ornaments
        /// <summary>
        /// Creates three voice entries, one with the base pitch, one higher and one lower.
        /// </summary>
        /// <param name="activeKey">the currently active key. For alterations on the base pitch.</param>
        /// <returns>A list of voice entries (sorted by timestamp) representing an ornament</returns>
        public List<VoiceEntry> createVoiceEntriesForOrnament(KeyInstruction activeKey)
        {
            return createVoiceEntriesForOrnament(this, activeKey);
        }

        /// <summary>
        /// Creates three voice entries from the given voiceEntry, one with the base pitch, one higher and one lower.
        /// </summary>
        /// <param name="voiceEntryWithOrnament">the voice entry which has an ornament whit follows the notes</param>
        /// <param name="activeKey">the currently active key. For alterations on the base pitch.</param>
        /// <returns>A list of voice entries (sorted by timestamp) representing an ornament</returns>
        public List<VoiceEntry> createVoiceEntriesForOrnament(VoiceEntry voiceEntryWithOrnament,
            KeyInstruction activeKey)
        {
            List<VoiceEntry> voiceEntries = new List<VoiceEntry>();
            // Returns null rather than an empty list when there is no ornament container, so
            // callers must check for null.
            if (voiceEntryWithOrnament.OrnamentContainer == null)
            {
                return null;
            }

            // The base note and its length come from this entry's first note, while the timestamp,
            // voice and ornament come from voiceEntryWithOrnament; through the one-argument
            // overload both are the same entry. An empty Notes list makes the index throw
            // ArgumentOutOfRangeException.
            Note baseNote = Notes[0];
            Fraction originalLength = baseNote.Length;
            Voice voice = voiceEntryWithOrnament.ParentVoice;

            Fraction timestamp = voiceEntryWithOrnament.Timestamp;
            // currentTimestamp marks where the next generated entry begins, and the switch
            // branches move it forward.
            Fraction currentTimestamp = Fraction.createFromFraction(timestamp);
            Fraction newLength;
            switch (voiceEntryWithOrnament.OrnamentContainer.GetOrnament)
            {
                case OrnamentEnum.Trill:
                    // A trill splits the note into eight equal parts that alternate base and upper
                    // note, starting with the base. For a quarter note (1/4) each part is 1/32 and
                    // the entries start at offsets 0, 1/32, ..., 7/32.
                    newLength = new Fraction(originalLength.Numerator, originalLength.Denominator * 8);
                    Pitch upperPitch = baseNote.Pitch.getTransposedPitch(1);
                    // The key signature supplies the default alteration for the upper neighbour.
                    AccidentalEnum upperPitchAlteration = activeKey.getAlterationForPitch(upperPitch);
                    if (voiceEntryWithOrnament.OrnamentContainer.AccidentalAbove !=
                        AccEnum.NONE)
                    {
                        // if there is an alteration written, the alteration should be applied
                        upperPitchAlteration = voiceEntryWithOrnament.OrnamentContainer.AccidentalAbove switch { AccEnum.FLATFLAT => AccidentalEnum.DOUBLEFLAT, AccEnum.FLAT => AccidentalEnum.FLAT, AccEnum.SHARP => AccidentalEnum.SHARP, AccEnum.DOUBLESHARP => AccidentalEnum.DOUBLESHARP, _ => AccidentalEnum.NONE };
                    }

                    for (int i = 0; i < 8; i++)
                    {
                        // Each start is computed from timestamp as i * newLength, so the offsets
                        // do not depend on earlier iterations: even i gives the base note, odd i
                        // the upper one.
                        currentTimestamp =
                            new Fraction(i * newLength.Numerator, newLength.Denominator).add(timestamp);
                        if (i % 2 == 0)
                        {
                            createBaseVoiceEntry(currentTimestamp, newLength, voice, baseNote, voiceEntries);
                        }
                        else
                        {
                            createAlteratedVoiceEntry(currentTimestamp, newLength, voice, upperPitch,
                                upperPitchAlteration, voiceEntries);
                        }
                    }

                    break;
                case OrnamentEnum.Turn:
                    // A turn plays four equal quarters of the note: upper, base, lower, base. For
                    // 1/4 each entry lasts 1/16. Neighbour alterations come only from the key
                    // here, with no override from a written accidental as in the trill.
                    newLength = new Fraction(originalLength.Numerator, originalLength.Denominator * 4);
                    Pitch lowerPitch = baseNote.Pitch.getTransposedPitch(-1);
                    AccidentalEnum lowerPitchAlteration = activeKey.getAlterationForPitch(lowerPitch);
                    upperPitch = baseNote.Pitch.getTransposedPitch(1);
                    upperPitchAlteration = activeKey.getAlterationForPitch(upperPitch);
                    createAlteratedVoiceEntry(currentTimestamp, newLength, voice
                        , upperPitch, upperPitchAlteration, voiceEntries);

                    currentTimestamp.add(newLength);
                    createBaseVoiceEntry(currentTimestamp, newLength, voice, baseNote, voiceEntries);

                    currentTimestamp.add(newLength);
                    createAlteratedVoiceEntry(currentTimestamp, newLength, voice, lowerPitch, lowerPitchAlteration,
                        voiceEntries);

                    currentTimestamp.add(newLength);
                    createBaseVoiceEntry(currentTimestamp, newLength, voice, baseNote, voiceEntries);

                    break;
                case OrnamentEnum.InvertedTurn:
                    // Uses the same four-part split as the turn with the neighbours swapped:
                    // lower, base, upper, base.
                    newLength = new Fraction(originalLength.Numerator, originalLength.Denominator * 4);
                    lowerPitch = baseNote.Pitch.getTransposedPitch(-1);
                    lowerPitchAlteration = activeKey.getAlterationForPitch(lowerPitch);
                    upperPitch = baseNote.Pitch.getTransposedPitch(1);
                    upperPitchAlteration = activeKey.getAlterationForPitch(upperPitch);

                    createAlteratedVoiceEntry(currentTimestamp, newLength, voice, lowerPitch, lowerPitchAlteration,
                        voiceEntries);

                    currentTimestamp.add(newLength);
                    createBaseVoiceEntry(currentTimestamp, newLength, voice, baseNote, voiceEntries);

                    currentTimestamp.add(newLength);
                    createAlteratedVoiceEntry(currentTimestamp, newLength, voice, upperPitch,
                        upperPitchAlteration, voiceEntries);

                    currentTimestamp.add(newLength);
                    createBaseVoiceEntry(currentTimestamp, newLength, voice, baseNote, voiceEntries);
                    break;
                case OrnamentEnum.DelayedTurn:
                    // The base note first holds half the length, then the other half is split into
                    // four eighths of the original: upper, base, lower, base. For 1/4 that is 1/8
                    // at timestamp, then four 1/32 entries starting at timestamp + 1/8.
                    newLength = new Fraction(originalLength.Numerator, originalLength.Denominator * 2);
                    lowerPitch = baseNote.Pitch.getTransposedPitch(-1);
                    lowerPitchAlteration = activeKey.getAlterationForPitch(lowerPitch);
                    upperPitch = baseNote.Pitch.getTransposedPitch(1);
                    upperPitchAlteration = activeKey.getAlterationForPitch(upperPitch);

                    createBaseVoiceEntry(currentTimestamp, newLength, voice, baseNote, voiceEntries);

                    // The turn figure starts at timestamp plus the half length. This must be
                    // computed before the next line changes the denominator of newLength to an
                    // eighth.
                    currentTimestamp = Fraction.plus(timestamp, newLength);
                    newLength.Denominator = originalLength.Denominator * 8;

                    createAlteratedVoiceEntry(currentTimestamp, newLength, voice
                        , upperPitch, upperPitchAlteration, voiceEntries);

                    currentTimestamp.add(newLength);
                    createBaseVoiceEntry(currentTimestamp, newLength, voice, baseNote, voiceEntries);

                    currentTimestamp.add(newLength);
                    createAlteratedVoiceEntry(currentTimestamp, newLength, voice, lowerPitch,
                        lowerPitchAlteration, voiceEntries);

                    currentTimestamp.add(newLength);
                    createBaseVoiceEntry(currentTimestamp, newLength, voice, baseNote, voiceEntries);

                    break;
                case OrnamentEnum.DelayedInvertedTurn:
                    // Works like the delayed turn, but the figure runs lower, base, upper, base.
                    newLength = new Fraction(originalLength.Numerator, originalLength.Denominator * 2);
                    lowerPitch = baseNote.Pitch.getTransposedPitch(-1);
                    lowerPitchAlteration = activeKey.getAlterationForPitch(lowerPitch);
                    upperPitch = baseNote.Pitch.getTransposedPitch(1);
                    upperPitchAlteration = activeKey.getAlterationForPitch(upperPitch);

                    createBaseVoiceEntry(currentTimestamp, newLength, voice, baseNote, voiceEntries);

                    // Same ordering need as in the delayed turn: the start offset uses the half
                    // length before it is shortened.
                    currentTimestamp = Fraction.plus(timestamp, newLength);
                    newLength.Denominator = originalLength.Denominator * 8;

                    createAlteratedVoiceEntry(currentTimestamp, newLength, voice, lowerPitch,
                        lowerPitchAlteration, voiceEntries);

                    currentTimestamp.add(newLength);
                    createBaseVoiceEntry(currentTimestamp, newLength, voice, baseNote, voiceEntries);

                    currentTimestamp.add(newLength);
                    createAlteratedVoiceEntry(currentTimestamp, newLength, voice, upperPitch,
                        upperPitchAlteration, voiceEntries);

                    currentTimestamp.add(newLength);
                    createBaseVoiceEntry(currentTimestamp, newLength, voice, baseNote, voiceEntries);

                    break;
                case OrnamentEnum.Mordent:
                    // A mordent plays the base and the upper neighbour for a quarter of the length
                    // each, then the base again for the remaining half. For 1/4 that is 1/16, 1/16
                    // and 1/8 at offsets 0, 1/16 and 1/8.
                    newLength = new Fraction(originalLength.Numerator, originalLength.Denominator * 4);
                    upperPitch = baseNote.Pitch.getTransposedPitch(1);
                    upperPitchAlteration = activeKey.getAlterationForPitch(upperPitch);
                    createBaseVoiceEntry(currentTimestamp, newLength, voice, baseNote, voiceEntries);
                    currentTimestamp.add(newLength);
                    createAlteratedVoiceEntry(currentTimestamp, newLength, voice, upperPitch, upperPitchAlteration,
                        voiceEntries);

                    // Doubling the original denominator gives half the length, which is both the
                    // last note's length and its offset from timestamp, so the three parts fill
                    // the note exactly.
                    newLength.Denominator = originalLength.Denominator * 2;
                    currentTimestamp = Fraction.plus(timestamp, newLength);
                    createBaseVoiceEntry(currentTimestamp, newLength, voice, baseNote, voiceEntries);

                    break;
                case OrnamentEnum.InvertedMordent:
                    // Same pattern as the mordent, with the lower neighbour in place of the upper.
                    newLength = new Fraction(originalLength.Numerator, originalLength.Denominator * 4);
                    lowerPitch = baseNote.Pitch.getTransposedPitch(-1);
                    lowerPitchAlteration = activeKey.getAlterationForPitch(lowerPitch);
                    createBaseVoiceEntry(currentTimestamp, newLength, voice, baseNote, voiceEntries);
                    currentTimestamp.add(newLength);
                    createAlteratedVoiceEntry(currentTimestamp, newLength, voice, lowerPitch, lowerPitchAlteration,
                        voiceEntries);

                    newLength.Denominator = originalLength.Denominator * 2;
                    currentTimestamp = Fraction.plus(timestamp, newLength);
                    createBaseVoiceEntry(currentTimestamp, newLength, voice, baseNote, voiceEntries);

                    break;

                // Any other ornament type has no expansion and throws.
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return voiceEntries;
        }

        //used in method createVoiceEntriesForOrnament
        private void createBaseVoiceEntry(Fraction currentTimestamp, Fraction length, Voice baseVoice, Note baseNote,
            List<VoiceEntry> voiceEntries)
        {
            VoiceEntry newVoiceEntry = new VoiceEntry(Fraction.createFromFraction(currentTimestamp), baseVoice,
                baseNote.ParentStaffEntry);
            Pitch pitch = new Pitch(baseNote.Pitch.FundamentalNote, baseNote.Pitch.Octave,
                baseNote.Pitch.Accidental);

            Note newNote = new Note(newVoiceEntry, null, Fraction.createFromFraction(length), pitch);
            newVoiceEntry.Notes.Add(newNote);
            voiceEntries.Add(newVoiceEntry);
        }

        //used in method createVoiceEntriesForOrnament
        private void createAlteratedVoiceEntry(Fraction currentTimestamp, Fraction length, Voice baseVoice,
            Pitch higherPitch, AccidentalEnum alteration, List<VoiceEntry> voiceEntries)
        {
            VoiceEntry newVoiceEntry = new VoiceEntry(Fraction.createFromFraction(currentTimestamp), baseVoice);
            Pitch pitch = new Pitch(higherPitch.FundamentalNote, higherPitch.Octave, alteration);

            Note newNote = new Note(newVoiceEntry, null, Fraction.createFromFraction(length), pitch);
            newVoiceEntry.Notes.Add(newNote);

            voiceEntries.Add(newVoiceEntry);
        }
        #endregion

        /// <summary>
        /// True when the parent voice is audible or soloed. It needs a ParentVoice, which the
        /// constructor allows to be null; without one the access throws NullReferenceException.
        /// </summary>
        public bool isAudible()
        {
            return ParentVoice.Audible || ParentVoice.Solo;
        }

        public Articulation DurationModifier { get; private set; }


        public Articulation VolumeModifier { get; private set; }


        public Nullable<PSColor> StemColorXml { get; set; }
    }
}
