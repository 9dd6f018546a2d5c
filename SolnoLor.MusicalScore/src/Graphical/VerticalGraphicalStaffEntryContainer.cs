/*
 * Collects the graphical staff entries that share one absolute timestamp, one slot per entry, some
 * of which may stay empty. It can return the first filled slot and sort containers by timestamp.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.SheetData;
using System;
using System.Collections.Generic;

namespace SolnoLor.MusicalScore.Graphical
{
    public class VerticalGraphicalStaffEntryContainer
    {
        public VerticalGraphicalStaffEntryContainer(int numberOfEntries, Fraction absoluteTimestamp)
        {
            this.AbsoluteTimestamp = absoluteTimestamp;
            for (var i = 0; i < numberOfEntries; i++)
            {
                // The list initializer runs before this body, so the slots already exist here and
                // can later be assigned by index; a count of 0 leaves the list empty.
                this.StaffEntries.Add(null);
            }
        }
        public Fraction RelativeInMeasureTimestamp { get; set; }

        public int Index { get; set; }

        public List<GraphicalStaffEntry> StaffEntries { get; set; } = new List<GraphicalStaffEntry>();

        /** The absolute timestamp of the VerticalGraphicalStaffEntryContainer. */
        public Fraction AbsoluteTimestamp { get; }

        /**
         * Returns the first staff entry in StaffEntries which is not null.
         */
        public GraphicalStaffEntry getFirstNonNullStaffEntry()
        {
            for (int i = 0, len = this.StaffEntries.Count; i < len; ++i)
            {
                var staffEntry = this.StaffEntries[i];
                if (staffEntry != null)
                    return staffEntry;
            }
            return null;
        }

        
        public class VgseContainerTimestampComparer : IComparer<VerticalGraphicalStaffEntryContainer>
        {
            public int Compare(VerticalGraphicalStaffEntryContainer x, VerticalGraphicalStaffEntryContainer y)
            {
                // Orders by the timestamp's float RealValue, so two fractions with the same value
                // compare as equal.
                return Comparer<float>.Default.Compare(x.AbsoluteTimestamp.RealValue, y.AbsoluteTimestamp.RealValue);
            }
        }
    }
}
