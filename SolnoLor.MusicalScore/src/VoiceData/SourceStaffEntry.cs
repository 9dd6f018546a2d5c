using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.VoiceData.Instructions;

namespace SolnoLor.MusicalScore.VoiceData
{
    /// <summary>
    /// What one staff holds at one timestamp of a measure: voice entries, instructions (clef, key,
    /// time) and a chord symbol. Entries made for instructions only have no container or staff.
    /// </summary>
    public class SourceStaffEntry
    {
        public SourceStaffEntry(VerticalSourceStaffEntryContainer verticalContainerParent, Staff parentStaff)
        {
            VerticalContainerParent = verticalContainerParent;
            ParentStaff = parentStaff;
        }

        public VerticalSourceStaffEntryContainer VerticalContainerParent { get; }
        public Staff ParentStaff { get; }
        public List<VoiceEntry> VoiceEntries { get; } = new List<VoiceEntry>();
        public List<AbstractNotationInstruction> Instructions { get; } = new List<AbstractNotationInstruction>();
        public StaffEntryLink Link { get; set; }
        public ChordSymbolContainer ChordContainer { get; set; }

        /// <summary>
        /// The in-measure timestamp of the container, null without one.
        /// </summary>
        public Fraction Timestamp => VerticalContainerParent?.Timestamp;

        public Fraction AbsoluteTimestamp => VerticalContainerParent?.getAbsoluteTimestamp();

        public bool hasNotes()
        {
            return VoiceEntries.Exists(v => v.Notes.Count > 0);
        }

        public void removeFirstInstructionOfType<T>() where T : AbstractNotationInstruction
        {
            int index = Instructions.FindIndex(i => i is T);
            if (index >= 0)
            {
                Instructions.RemoveAt(index);
            }
        }

        public void removeAllInstructionsOfType<T>() where T : AbstractNotationInstruction
        {
            Instructions.RemoveAll(i => i is T);
        }

        /// <summary>
        /// Adds the notes of this entry's (linked) voice entries that are written on this staff.
        /// </summary>
        public void findLinkedNotes(ref List<Note> linkedNotes)
        {
            foreach (VoiceEntry voiceEntry in VoiceEntries)
            {
                linkedNotes.AddRange(voiceEntry.Notes.FindAll(n => n.ParentStaffEntry == this));
            }
        }
    }
}
