using System;
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.RenderingCommon;

namespace SolnoLor.MusicalScore.Graphical
{
    /// <summary>
    /// Reads and writes the sky and bottom lines of staff lines. X values are staff line
    /// coordinates, each unit sampled SamplingUnit times; Y values are relative to the staff's top
    /// line, so the sky line is 0 or less and the bottom line 4 (StaffHeight) or more.
    /// </summary>
    public class SkyBottomLineCalculator
    {
        private readonly EngravingRules rules;
        private readonly StaffLine staffLine;

        public SkyBottomLineCalculator(EngravingRules rules)
        {
            this.rules = rules;
        }

        public SkyBottomLineCalculator(EngravingRules rules, StaffLine staffLine) : this(rules)
        {
            this.staffLine = staffLine;
        }

        /// <summary>
        /// Builds both lines of the staff line from the boxes of the symbols laid out on it.
        /// </summary>
        public void calculateLines()
        {
            float[] sky = staffLine.SkyLine;
            float[] bottom = staffLine.BottomLine;
            for (int i = 0; i < sky.Length; i++)
            {
                sky[i] = 0;
                bottom[i] = rules.StaffHeight;
            }
            foreach (BoundingBox child in staffLine.PositionAndShape.ChildElements)
                addSymbolsToLines(child, 0, 0, sky, bottom);
        }

        /// <summary>
        /// Only boxes without children are symbols; the boxes of measures and entries that hold
        /// them are left out, as their borders only summarise their children.
        /// </summary>
        private void addSymbolsToLines(BoundingBox box, float parentX, float parentY, float[] sky, float[] bottom)
        {
            float x = parentX + box.RelativePosition.X;
            float y = parentY + box.RelativePosition.Y;
            if (box.ChildElements.Count > 0)
            {
                foreach (BoundingBox child in box.ChildElements)
                    addSymbolsToLines(child, x, y, sky, bottom);
                return;
            }
            int start = toIndex(x + box.BorderMarginLeft, sky.Length, false);
            int end = toIndex(x + box.BorderMarginRight, sky.Length, true);
            for (int i = start; i < end; i++)
            {
                sky[i] = Math.Min(sky[i], y + box.BorderMarginTop);
                bottom[i] = Math.Max(bottom[i], y + box.BorderMarginBottom);
            }
        }

        private int toIndex(float x, int length, bool roundUp)
        {
            double scaled = x * rules.SamplingUnit;
            int index = (int)(roundUp ? Math.Ceiling(scaled) : Math.Floor(scaled));
            return Math.Max(0, Math.Min(length, index));
        }

        public float getSkyLineMin(StaffLine staffLine)
        {
            return getSkyLineMinInRange(staffLine, 0, staffLine.SkyLine.Length / rules.SamplingUnit);
        }

        public float getBottomLineMax(StaffLine staffLine)
        {
            return getBottomLineMaxInRange(staffLine, 0, staffLine.BottomLine.Length / rules.SamplingUnit);
        }

        public float getSkyLineMinInRange(StaffLine staffLine, float startX, float endX)
        {
            float min = 0;
            float[] line = staffLine.SkyLine;
            for (int i = toIndex(startX, line.Length, false), end = toIndex(endX, line.Length, true); i < end; i++)
                min = Math.Min(min, line[i]);
            return min;
        }

        public float getBottomLineMaxInRange(StaffLine staffLine, float startX, float endX)
        {
            float max = rules.StaffHeight;
            float[] line = staffLine.BottomLine;
            for (int i = toIndex(startX, line.Length, false), end = toIndex(endX, line.Length, true); i < end; i++)
                max = Math.Max(max, line[i]);
            return max;
        }

        public void setSkyLineInRange(StaffLine staffLine, float startX, float endX, float value)
        {
            setInRange(staffLine.SkyLine, startX, endX, value);
        }

        public void setBottomLineInRange(StaffLine staffLine, float startX, float endX, float value)
        {
            setInRange(staffLine.BottomLine, startX, endX, value);
        }

        public void resetSkyLineInRange(StaffLine staffLine, float startX, float endX)
        {
            setInRange(staffLine.SkyLine, startX, endX, 0);
        }

        public void resetBottomLineInRange(StaffLine staffLine, float startX, float endX)
        {
            setInRange(staffLine.BottomLine, startX, endX, rules.StaffHeight);
        }

        private void setInRange(float[] line, float startX, float endX, float value)
        {
            for (int i = toIndex(Math.Min(startX, endX), line.Length, false), end = toIndex(Math.Max(startX, endX), line.Length, true); i < end; i++)
                line[i] = value;
        }

        /// <summary>
        /// Raises the sky line to at least the given height everywhere.
        /// </summary>
        public void updateSkyLineWithValue(StaffLine staffLine, float value)
        {
            float[] line = staffLine.SkyLine;
            for (int i = 0; i < line.Length; i++)
                line[i] = Math.Min(line[i], value);
        }

        /// <summary>
        /// Lowers the bottom line to at least the given depth everywhere.
        /// </summary>
        public void updateBottomLineWithValue(StaffLine staffLine, float value)
        {
            float[] line = staffLine.BottomLine;
            for (int i = 0; i < line.Length; i++)
                line[i] = Math.Max(line[i], value);
        }

        /// <summary>
        /// Makes the sky line reach at least up to the straight wedge line from start to end.
        /// </summary>
        public void updateSkyLineWithWedge(StaffLine staffLine, PointF_2D start, PointF_2D end)
        {
            updateWithLine(staffLine.SkyLine, start, end, true);
        }

        public void updateBottomLineWithWedge(StaffLine staffLine, PointF_2D start, PointF_2D end)
        {
            updateWithLine(staffLine.BottomLine, start, end, false);
        }

        private void updateWithLine(float[] line, PointF_2D start, PointF_2D end, bool sky)
        {
            int first = toIndex(start.X, line.Length, false);
            int last = toIndex(end.X, line.Length, true);
            float slope = end.X > start.X ? (end.Y - start.Y) / (end.X - start.X) : 0;
            for (int i = first; i < last; i++)
            {
                float y = start.Y + (i / rules.SamplingUnit - start.X) * slope;
                line[i] = sky ? Math.Min(line[i], y) : Math.Max(line[i], y);
            }
        }

        /// <summary>
        /// Sets the staff line's top and bottom borders to the highest and lowest point of its lines.
        /// </summary>
        public void updateStaffLineBorders(StaffLine staffLine)
        {
            BoundingBox box = staffLine.PositionAndShape;
            box.BorderTop = box.BorderMarginTop = getSkyLineMin(staffLine);
            box.BorderBottom = box.BorderMarginBottom = getBottomLineMax(staffLine);
        }

        /// <summary>
        /// Moves each staff line of the system below the one above it so that, at every X, the
        /// upper line's bottom line and the lower line's sky line stay MinimumStaffLineDistance apart,
        /// and never closer than the usual staff distance (the smaller one within one instrument).
        /// </summary>
        public void optimizeDistanceBetweenStaffLines(MusicSystem musicSystem)
        {
            List<StaffLine> lines = musicSystem.StaffLines;
            for (int i = 1; i < lines.Count; i++)
            {
                StaffLine upper = lines[i - 1];
                StaffLine lower = lines[i];
                bool sameInstrument = upper.ParentStaff.ParentInstrument == lower.ParentStaff.ParentInstrument;
                float distance = rules.StaffHeight + (sameInstrument ? rules.BetweenStaffDistance : rules.StaffDistance);
                float xOffset = lower.PositionAndShape.RelativePosition.X - upper.PositionAndShape.RelativePosition.X;
                int shift = (int)Math.Round(xOffset * rules.SamplingUnit);
                for (int j = 0; j < lower.SkyLine.Length; j++)
                {
                    int k = j + shift;
                    if (k >= 0 && k < upper.BottomLine.Length)
                        distance = Math.Max(distance, upper.BottomLine[k] - lower.SkyLine[j] + rules.MinimumStaffLineDistance);
                }
                lower.PositionAndShape.RelativePosition = new PointF_2D(lower.PositionAndShape.RelativePosition.X,
                    upper.PositionAndShape.RelativePosition.Y + distance);
            }
        }
    }
}
