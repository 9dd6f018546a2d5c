using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Interfaces;

namespace SolnoLor.MusicalScore.VoiceData
{
    /// <summary>
    /// All staff entries of a measure at one in-measure timestamp, one slot per staff of the
    /// sheet (null where a staff has nothing there).
    /// </summary>
    public class VerticalSourceStaffEntryContainer : ITimelineEntity
    {
        public VerticalSourceStaffEntryContainer(SourceMeasure parentMeasure, Fraction timestamp, int size)
        {
            ParentMeasure = parentMeasure;
            Timestamp = timestamp;
            for (int i = 0; i < size; i++)
            {
                StaffEntries.Add(null);
            }
        }

        public SourceMeasure ParentMeasure { get; }
        public Fraction Timestamp { get; set; }
        public List<SourceStaffEntry> StaffEntries { get; } = new List<SourceStaffEntry>();

        public SourceStaffEntry this[int index]
        {
            get => StaffEntries[index];
            set => StaffEntries[index] = value;
        }

        public Fraction getAbsoluteTimestamp()
        {
            return Fraction.plus(Timestamp, ParentMeasure.AbsoluteTimestamp);
        }
    }
}
