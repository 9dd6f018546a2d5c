/*
 * Holds the graphical form of one measure on one staff: its staff entries, layout widths and
 * bounding box, and its links to the source measure, staff, staff line and music system.
 * Subclasses supply the layout steps (clef, key and rhythm at the start, layoutSymbols,
 * resetLayout), while this base class offers lookups and checks over staffEntries. Staff entries
 * can be added in timestamp order or simply appended, and the timestamp lookups assume the list
 * was filled accordingly. Repetition queries are passed on to the source measure and answer false
 * when there is none.
 */
using System;
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.MusicalScore.Enums;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.MusicalScore.VoiceData.Lyrics;

namespace SolnoLor.MusicalScore.Graphical.SheetData
{
    public abstract class GraphicalMeasure : GraphicalObject
    {
        private StaffLine parentStaffLine;

        /// <summary>
        /// When a staff line is given, its staff overrides the staff argument, and the bounding box
        /// is parented to the staff line's box; otherwise the box has no parent until
        /// ParentStaffLine is set.
        /// </summary>
        public GraphicalMeasure(Staff staff = null, SourceMeasure parentSourceMeasure = null, StaffLine staffLine = null)
        {
            this.parentStaff = staff;
            this.parentSourceMeasure = parentSourceMeasure;
            this.parentStaffLine = staffLine;

            if (staffLine != null)
            {
                this.parentStaff = staffLine.ParentStaff;
                this.PositionAndShape = new BoundingBox(this, staffLine.PositionAndShape, true);
            }
            else
            {
                this.PositionAndShape = new BoundingBox(this, null, true);
            }
            PositionAndShape.BorderBottom = 4.0f;

            if (parentSourceMeasure != null)
            {
                // Without a source measure, measureNumber keeps its default of -1.
                measureNumber = parentSourceMeasure.MeasureNumber;
            }

            staffEntries = new List<GraphicalStaffEntry>();
        }

        public int measureNumber { get; } = -1;

        public SourceMeasure parentSourceMeasure { get; }

        public List<GraphicalStaffEntry> staffEntries { get; }

        public MusicSystem parentMusicSystem { get; set; }

        public Staff parentStaff { get; }

        public GraphicalStaffEntry firstInstructionStaffEntry { get; set; }

        public GraphicalStaffEntry lastInstructionStaffEntry { get; set; }

        public float beginInstructionsPosition { get; set; } = 0;

        public float beginInstructionsWidth { get; set; }

        public float minimumStaffEntriesWidth { get; set; } = 0.0f;

        public float staffEntriesScaleFactor { get; set; }

        public float endInstructionsWidth { get; set; } = 0.0f;

        public bool hasError { get; set; }

        public StaffLine ParentStaffLine
        {
            get
            {
                return this.parentStaffLine;
            }
            set
            {
                this.parentStaffLine = value;
                // Setting null keeps the bounding box's old parent; only a non-null line reparents
                // it.
                if (this.parentStaffLine != null)
                {
                    PositionAndShape.Parent = this.parentStaffLine.PositionAndShape;
                }
            }
        }

        public virtual void setPositionInStaffline(float xPos)
        {
            // The x-position is relative to the parent box, normally the staff line's, and y is
            // fixed at 0 on that line.
            this.PositionAndShape.RelativePosition = new PointF_2D(xPos, 0);
        }

        public virtual void setWidth(float width)
        {
            // Width is stored as the right border of the box, measured from its relative position.
            this.PositionAndShape.BorderRight = width;
        }

        public abstract void resetLayout();

        public abstract float getLineWidth(SystemLinesEnum line);

        /**
         * Adds a clef which shall be drawn at the musicsheet at the beginning of this measure.
         * Sets the ClefInstructions of the first staffline.
         * Only used at the beginning of a staffline.
         * @param clefInstruction
         */
        public abstract void addClefAtBegin(ClefInstruction clef);

        /**
         * Adds a key which shall be drawn at the musicsheet at the beginning of this measure.
         * Changes the PositionAndShape Parent and restores the Position (which gets changed).
         * Sets the KeyInstruction of the first staffline.
         * Only used at the beginning of a staffline.
         * @param keyInstruction
         */
        public abstract void addKeyAtBegin(KeyInstruction currentKey, KeyInstruction previousKey, ClefInstruction currentClef);

        public abstract void addRhythmAtBegin(RhythmInstruction rhythm);

        public abstract void addClefAtEnd(ClefInstruction clef);

        public abstract void layoutSymbols();

        public GraphicalStaffEntry findGraphicalStaffEntryFromTimestamp(Fraction relativeTimestamp)
        {
            for (int idx = 0, len = this.staffEntries.Count; idx < len; ++idx)
            {
                var gse = this.staffEntries[idx];
                // Linear scan that returns the first entry whose in-measure timestamp compares
                // equal, or null; with duplicate timestamps the earliest in list order wins.
                if (gse.RelInMeasureTimestamp == relativeTimestamp)
                {
                    return gse;
                }
            }
            return null;
        }

        public GraphicalStaffEntry findGraphicalStaffEntryFromVerticalContainerTimestamp(Fraction absoluteTimestamp)
        {
            for (int idx = 0, len = this.staffEntries.Count; idx < len; ++idx)
            {
                var gse = this.staffEntries[idx];
                // Matches on the absolute timestamp of each entry's vertical container rather than
                // the entry's own relative timestamp.
                if (gse.SourceStaffEntry.VerticalContainerParent.getAbsoluteTimestamp() == absoluteTimestamp)
                {
                    return gse;
                }
            }
            return null;
        }

        public bool hasSameDurationWithSourceMeasureParent()
        {
            var noteDurationInMeasure = new Fraction(0, 1);
            for (int idstaffEntries = 0, lenstaffEntries = this.staffEntries.Count; idstaffEntries < lenstaffEntries; ++idstaffEntries)
            {
                var gse = this.staffEntries[idstaffEntries];
                // Sums the shortest note of each staff entry, so for entries of a quarter, a
                // quarter and a half the total is 1, compared below with the source measure's
                // duration; parentSourceMeasure must be set.
                noteDurationInMeasure.add(gse.findStaffEntryMinNoteLength());
            }
            return noteDurationInMeasure == this.parentSourceMeasure.Duration;
        }

        public bool hasMultipleVoices()
        {
            if (this.staffEntries.Count == 0)
                return false;
            // Collects distinct voices from every voice entry of every staff entry; two or more
            // distinct voices means true.
            var tmpVoices = new List<Voice>();
            for (int i = 0, len = this.staffEntries.Count; i < len; i++)
            {
                var graphicalStaffEntry = this.staffEntries[i];
                var sourceStaffEntry = graphicalStaffEntry.SourceStaffEntry;
                for (int j = 0, len2 = sourceStaffEntry.VoiceEntries.Count; j < len2; j++)
                {
                    var voice = sourceStaffEntry.VoiceEntries[j].ParentVoice;
                    if (!tmpVoices.Contains(voice)) tmpVoices.Add(voice);
                }
            }

            if (tmpVoices.Count > 1)
                return true;

            return false;
        }

        public bool isVisible()
        {
            // A measure is visible exactly when its staff's instrument is visible.
            return parentStaff.ParentInstrument.Visible;
        }

        /// <summary>
        /// Finds each voice's total length in this measure and returns the longest. For example, a
        /// voice of four quarters sums to 1, and a voice of a half plus a quarter sums to 3/4, so
        /// the result is 1; with no staff entries the result is 0.
        /// </summary>
        public Fraction getGraphicalMeasureDurationFromStaffEntries()
        {
            var measureDuration = new Fraction(0, 1);
            var unitInMeasureList = new List<Voice>();

            for (int idx = 0, len = this.staffEntries.Count; idx < len; ++idx)
            {
                var gse = this.staffEntries[idx];
                for (int idx2 = 0, len2 = gse.SourceStaffEntry.VoiceEntries.Count; idx2 < len2; ++idx2)
                {
                    var ve = gse.SourceStaffEntry.VoiceEntries[idx2];
                    if (!unitInMeasureList.Contains(ve.ParentVoice)) unitInMeasureList.Add(ve.ParentVoice);
                }
            }
            for (int i = 0, len = unitInMeasureList.Count; i < len; ++i)
            {
                var entry = unitInMeasureList[i];
                var tempDuration = new Fraction(0, 1);
                for (int idx = 0, len3 = this.staffEntries.Count; idx < len3; ++idx)
                {
                    var gse = this.staffEntries[idx];
                    for (int idx2 = 0, len2 = gse.GraphicalVoiceEntries.Count; idx2 < len2; ++idx2)
                    {
                        var vg = gse.GraphicalVoiceEntries[idx2];
                        var notes = vg.Notes;
                        // Only the first note of each graphical voice entry is counted, so a chord
                        // adds its length once, and a voice entry with no notes adds nothing.
                        if (notes.Count > 0 && notes[0].SourceNote.ParentVoiceEntry.ParentVoice == entry)
                        {
                            tempDuration.add(notes[0].GraphicalNoteLength);
                        }
                    }
                }
                // The longest total seen so far is taken through createFromFraction instead of
                // being assigned directly.
                if (tempDuration > measureDuration)
                    measureDuration = Fraction.createFromFraction(tempDuration);
            }
            return measureDuration;
        }

        public void addGraphicalStaffEntry(GraphicalStaffEntry graphicalStaffEntry)
        {
            // Appends with no ordering, unlike addGraphicalStaffEntryAtTimestamp.
            this.staffEntries.Add(graphicalStaffEntry);
        }

        /// <summary>
        /// Keeps staffEntries sorted by RelInMeasureTimestamp. A later timestamp is appended;
        /// otherwise the loop scans back to the last entry with a strictly smaller timestamp and
        /// inserts after it, or inserts at the front if there is none. With [0, 1/4, 1/2], a new
        /// 1/4 is inserted at index 1, before the existing 1/4, so an equal timestamp goes ahead of
        /// matching entries.
        /// </summary>
        public void addGraphicalStaffEntryAtTimestamp(GraphicalStaffEntry staffEntry)
        {
            if (staffEntry == null)
                return;

            if (staffEntries.Count == 0 || staffEntries[staffEntries.Count - 1].RelInMeasureTimestamp < staffEntry.RelInMeasureTimestamp)
                staffEntries.Add(staffEntry);
            else
            {
                for (int i = staffEntries.Count - 1; i >= 0; i--)
                    if (staffEntries[i].RelInMeasureTimestamp < staffEntry.RelInMeasureTimestamp)
                    {
                        staffEntries.Insert(i + 1, staffEntry);
                        break;
                    }
                    else if (i == 0)
                        staffEntries.Insert(i, staffEntry);
            }
        }

        /** Return true if this measure is the start of a start-end line repetition. */
        public bool beginsWithLineRepetition()
        {
            var measure = this.parentSourceMeasure;
            // This null check, and the same check in the other repetition queries, makes a measure
            // without a source measure report no repetition.
            if (measure == null)
                return false;
            return measure.beginsWithLineRepetition();
        }

        /** Return true if this measure is the end of a start-end line repetition. */
        public bool endsWithLineRepetition()
        {
            var measure = this.parentSourceMeasure;
            if (measure == null)
                return false;
            return measure.endsWithLineRepetition();
        }

        /** Return true if this measure is the start of a word repetition. */
        public bool beginsWithWordRepetition()
        {
            var measure = this.parentSourceMeasure;
            if (measure == null)
                return false;
            return measure.beginsWithWordRepetition();
        }

        /** Return true if this measure is the end of a word repetition. */
        public bool endsWithWordRepetition()
        {
            var measure = this.parentSourceMeasure;
            if (measure == null)
                return false;
            return measure.endsWithWordRepetition();
        }
    }
}
