/*
 * Holds one measure across all staves. Staff entries sit in vertical containers, each with one
 * slot per staff of the sheet, and findOrCreateStaffEntry inserts new containers in timestamp
 * order. The per-staff lists (first/last instruction entries, linked expressions, error flags) are
 * sized to CompleteNumberOfStaves at construction and indexed by a staff's IdInMusicSheet.
 * calculateInstrumentsDuration and reverseCheck both measure the filled length through
 * getEntryEnd. The begins/ends helpers sort the repetition instruction lists by
 * RepetitionInstructionEnum.
 */
using System.Collections.Generic;
using System.Linq;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.MusicalScore.VoiceData.Instructions;

namespace SolnoLor.MusicalScore.VoiceData
{
    /// <summary>
    /// One measure of the whole score across all staves: its vertical containers of staff entries
    /// (sorted by their in-measure timestamp, one slot per staff of the sheet), the clef/key/time
    /// instructions at its begin and end, expressions, tempo marks and repetition instructions.
    /// </summary>
    public class SourceMeasure
    {
        /// <summary>
        /// One flag per staff, indexed like the other per-staff lists. All start false.
        /// </summary>
        private readonly List<bool> staffMeasureErrors = new List<bool>();

        /// <summary>
        /// Fills every per-staff list with one null, empty or false slot per staff, so later code
        /// can index them directly by staff index. A count of 0 leaves them all empty.
        /// </summary>
        public SourceMeasure(int completeNumberOfStaves)
        {
            CompleteNumberOfStaves = completeNumberOfStaves;
            for (int i = 0; i < completeNumberOfStaves; i++)
            {
                FirstInstructionsStaffEntries.Add(null);
                LastInstructionsStaffEntries.Add(null);
                StaffLinkedExpressions.Add(new List<MultiExpression>());
                staffMeasureErrors.Add(false);
            }
        }

        public int CompleteNumberOfStaves { get; }
        public int MeasureNumber { get; set; }
        public int MeasureListIndex { get; set; }
        public Fraction AbsoluteTimestamp { get; set; }
        public Fraction Duration { get; set; }
        public bool ImplicitMeasure { get; set; }
        public bool BreakSystemAfter { get; set; }
        public bool EndsPiece { get; set; }
        public List<SourceStaffEntry> FirstInstructionsStaffEntries { get; } = new List<SourceStaffEntry>();
        public List<SourceStaffEntry> LastInstructionsStaffEntries { get; } = new List<SourceStaffEntry>();
        /// <summary>
        /// Each container's getAbsoluteTimestamp adds AbsoluteTimestamp to its own Timestamp, so
        /// AbsoluteTimestamp must be set before absolute times are read.
        /// </summary>
        public List<VerticalSourceStaffEntryContainer> VerticalSourceStaffEntryContainers { get; } = new List<VerticalSourceStaffEntryContainer>();
        public List<List<MultiExpression>> StaffLinkedExpressions { get; } = new List<List<MultiExpression>>();
        public List<MultiTempoExpression> TempoExpressions { get; } = new List<MultiTempoExpression>();
        public List<RepetitionInstruction> FirstRepetitionInstructions { get; } = new List<RepetitionInstruction>();
        public List<RepetitionInstruction> LastRepetitionInstructions { get; } = new List<RepetitionInstruction>();

        /// <summary>
        /// A staff index outside 0..CompleteNumberOfStaves-1 throws from the list indexer.
        /// </summary>
        public bool getErrorInMeasure(int staffIndex)
        {
            return staffMeasureErrors[staffIndex];
        }

        public void setErrorInGraphicalMeasure(int staffIndex, bool hasError)
        {
            staffMeasureErrors[staffIndex] = hasError;
        }

        /// <summary>
        /// The staff entry of the given staff at the in-measure timestamp; the vertical container
        /// and the staff entry are created (in timestamp order) when missing.
        /// </summary>
        public SourceStaffEntry findOrCreateStaffEntry(Fraction inMeasureTimestamp, Staff staff)
        {
            // IdInMusicSheet doubles as the slot index in the container. It must be below
            // CompleteNumberOfStaves, since every container has exactly that many slots.
            int staffIndex = staff.IdInMusicSheet;
            VerticalSourceStaffEntryContainer container = getVerticalContainerByTimestamp(inMeasureTimestamp);
            if (container == null)
            {
                container = new VerticalSourceStaffEntryContainer(this, Fraction.createFromFraction(inMeasureTimestamp), CompleteNumberOfStaves);
                // Finds the first container later than the new timestamp; -1 means none is later,
                // so the container is appended. Example: with containers at 0, 1/4 and 3/4, a new
                // 1/2 gets index 2 and lands between 1/4 and 3/4.
                int index = VerticalSourceStaffEntryContainers.FindIndex(c => c.Timestamp > inMeasureTimestamp);
                VerticalSourceStaffEntryContainers.Insert(index < 0 ? VerticalSourceStaffEntryContainers.Count : index, container);
            }
            // A slot is null while its staff has nothing at this timestamp, so each staff's entry
            // is created on first use.
            if (container[staffIndex] == null)
            {
                container[staffIndex] = new SourceStaffEntry(container, staff);
            }
            return container[staffIndex];
        }

        /// <summary>
        /// The voice entry of the given voice in the staff entry, created when missing.
        /// </summary>
        public VoiceEntry findOrCreateVoiceEntry(SourceStaffEntry sourceStaffEntry, Voice voice, out bool createdNewVoiceEntry)
        {
            // At most one voice entry per voice is expected in a staff entry; Find returns the
            // first match.
            VoiceEntry voiceEntry = sourceStaffEntry.VoiceEntries.Find(v => v.ParentVoice == voice);
            // Lets the caller tell a voice entry built here from one already found in
            // sourceStaffEntry.VoiceEntries.
            createdNewVoiceEntry = voiceEntry == null;
            if (createdNewVoiceEntry)
            {
                voiceEntry = new VoiceEntry(Fraction.createFromFraction(sourceStaffEntry.Timestamp), voice, sourceStaffEntry);
            }
            return voiceEntry;
        }

        /// <summary>
        /// The measure after this one in the given list, or null for the last.
        /// </summary>
        public SourceMeasure getNextMeasure(List<SourceMeasure> measures)
        {
            int index = measures.IndexOf(this);
            // For the last measure index + 1 equals Count, giving null. If this measure is not in
            // the list, IndexOf gives -1 and the first measure is returned.
            return index + 1 < measures.Count ? measures[index + 1] : null;
        }

        public VerticalSourceStaffEntryContainer getVerticalContainerByTimestamp(Fraction inMeasureTimestamp)
        {
            // A linear scan with the same timestamp comparison findOrCreateStaffEntry uses; null
            // when no container has that timestamp.
            return VerticalSourceStaffEntryContainers.Find(c => c.Timestamp == inMeasureTimestamp);
        }

        public int getVerticalContainerIndexByTimestamp(Fraction inMeasureTimestamp)
        {
            // -1 when no container has that timestamp.
            return VerticalSourceStaffEntryContainers.FindIndex(c => c.Timestamp == inMeasureTimestamp);
        }

        public VerticalSourceStaffEntryContainer findFirstNonRestVerticalContainer()
        {
            // Scans in container order, skips null staff slots and returns the first container
            // holding any non-rest note. It returns null for an empty or all-rest measure.
            return VerticalSourceStaffEntryContainers.Find(c => c.StaffEntries.Any(
                se => se != null && se.VoiceEntries.Any(ve => ve.Notes.Any(n => !n.isRest()))));
        }

        /// <summary>
        /// The staff entries of one staff (index in the sheet) in timestamp order.
        /// </summary>
        public List<SourceStaffEntry> getEntriesPerStaff(int staffIndex)
        {
            // Null slots are dropped, so the list can be shorter than the container count.
            return VerticalSourceStaffEntryContainers.Select(c => c[staffIndex]).Where(se => se != null).ToList();
        }

        public IEnumerable<Note> getNotes()
        {
            // LINQ runs deferred here, so the notes are read only when the result is enumerated
            // and reflect changes made before then.
            return VerticalSourceStaffEntryContainers.SelectMany(c => c.StaffEntries).Where(se => se != null)
                .SelectMany(se => se.VoiceEntries).SelectMany(ve => ve.Notes);
        }

        /// <summary>
        /// The filled length of every instrument in this measure: the latest end of a non-grace
        /// note on its staves, or the end of a tie reaching further (maxTieNoteFractions, one per
        /// instrument).
        /// </summary>
        public List<Fraction> calculateInstrumentsDuration(MusicSheet musicSheet, List<Fraction> maxTieNoteFractions)
        {
            List<Fraction> instrumentsDurations = new List<Fraction>();
            for (int i = 0; i < musicSheet.Instruments.Count; i++)
            {
                // Starting from a zero fraction, an instrument with no notes in this measure
                // reports 0.
                Fraction instrumentDuration = new Fraction(0, 1, 0, true);
                int firstStaffIndex = musicSheet.getGlobalStaffIndexOfFirstStaff(musicSheet.Instruments[i]);
                // Assumes an instrument's staves are numbered one after another in the sheet.
                // Example: first global staff 2 with two staves scans staves 2 and 3.
                for (int staffIndex = firstStaffIndex; staffIndex < firstStaffIndex + musicSheet.Instruments[i].Staves.Count; staffIndex++)
                {
                    foreach (SourceStaffEntry staffEntry in getEntriesPerStaff(staffIndex))
                    {
                        Fraction entryEnd = getEntryEnd(staffEntry);
                        if (instrumentDuration < entryEnd)
                        {
                            instrumentDuration = entryEnd;
                        }
                    }
                }
                // A tie reaching further wins. Example: notes ending at 3/4 and a tie fraction of
                // 1 give 1. Instruments beyond the list's length keep the note-based value.
                if (i < maxTieNoteFractions.Count && instrumentDuration < maxTieNoteFractions[i])
                {
                    instrumentDuration = maxTieNoteFractions[i];
                }
                instrumentsDurations.Add(instrumentDuration);
            }
            return instrumentsDurations;
        }

        /// <summary>
        /// Checks all staff entries of the measure again and returns the latest end of a note if it
        /// is later than the given duration, else the given duration.
        /// </summary>
        public Fraction reverseCheck(MusicSheet musicSheet, Fraction maxInstrumentDuration)
        {
            Fraction maxDuration = maxInstrumentDuration;
            // Unlike calculateInstrumentsDuration, this scans every staff at once, so the result
            // is the latest note end in the whole measure. Example: a given 3/4 and a half note
            // starting at 1/2 yield 1.
            foreach (SourceStaffEntry staffEntry in VerticalSourceStaffEntryContainers.SelectMany(c => c.StaffEntries).Where(se => se != null))
            {
                Fraction entryEnd = getEntryEnd(staffEntry);
                if (maxDuration < entryEnd)
                {
                    maxDuration = entryEnd;
                }
            }
            return maxDuration;
        }

        private static Fraction getEntryEnd(SourceStaffEntry staffEntry)
        {
            Fraction entryEnd = new Fraction(0, 1, 0, true);
            // Grace voice entries are left out, so an entry holding only graces ends at 0.
            foreach (VoiceEntry voiceEntry in staffEntry.VoiceEntries.Where(v => !v.IsGrace))
            {
                foreach (Note note in voiceEntry.Notes)
                {
                    // Uses the voice entry's own timestamp plus the note length. Example: a half
                    // note in a voice entry at 1/4 ends at 3/4.
                    Fraction noteEnd = Fraction.plus(voiceEntry.Timestamp, note.Length);
                    if (entryEnd < noteEnd)
                    {
                        entryEnd = noteEnd;
                    }
                }
            }
            return entryEnd;
        }

        public bool beginsWithKeyChange()
        {
            // Slots stay null for staves without instructions at the measure's begin, hence the
            // null check.
            return FirstInstructionsStaffEntries.Any(se => se != null && se.Instructions.Any(i => i is KeyInstruction));
        }

        public bool beginsWithLineRepetition()
        {
            return FirstRepetitionInstructions.Any(r => r.Type == RepetitionInstructionEnum.StartLine);
        }

        public bool beginsWithWordRepetition()
        {
            // Segno and Coda at the begin count as word repetitions; StartLine, checked above, is
            // the bar line kind.
            return FirstRepetitionInstructions.Any(r => r.Type == RepetitionInstructionEnum.Segno || r.Type == RepetitionInstructionEnum.Coda);
        }

        public bool beginsWithRepetition()
        {
            return beginsWithLineRepetition() || beginsWithWordRepetition();
        }

        public bool endsWithLineRepetition()
        {
            return LastRepetitionInstructions.Any(r => r.Type == RepetitionInstructionEnum.BackJumpLine);
        }

        public bool endsWithWordRepetition()
        {
            // Relies on the enum order: the range covers the eight members from DaCapo through
            // DaCapoAlCoda, so Coda and Segno are excluded. Reordering RepetitionInstructionEnum
            // changes this result.
            return LastRepetitionInstructions.Any(r => r.Type >= RepetitionInstructionEnum.DaCapo && r.Type <= RepetitionInstructionEnum.DaCapoAlCoda);
        }

        public bool endsWithRepetition()
        {
            return endsWithLineRepetition() || endsWithWordRepetition();
        }
    }
}
