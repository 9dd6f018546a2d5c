using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.Graphical.StaffLineElements;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.RenderingCommon.Graphical.Primitives;

namespace SolnoLor.MusicalScore.Graphical
{
    /// <summary>
    /// The measures of one staff within a music system. Y 0 is its top line and StaffHeight its
    /// bottom line; the sky and bottom lines record, per sampled X, how far its content reaches up
    /// and down.
    /// </summary>
    public class StaffLine : GraphicalObject
    {
        public static int NumberOfLinesPerStaff = 5;
        public static float distanceBetweenLines = 1;

        protected readonly List<GraphicalMeasure> measures = new List<GraphicalMeasure>();

        public StaffLine(MusicSystem parentSystem, Staff parentStaff)
        {
            ParentMusicSystem = parentSystem;
            ParentStaff = parentStaff;
            boundingBox = new BoundingBox(this, parentSystem.PositionAndShape);
        }

        public MusicSystem ParentMusicSystem { get; }
        public Staff ParentStaff { get; }
        public List<GraphicalMeasure> Measures => measures;
        public List<GraphicalSheetLabel> LyricsDashes { get; } = new List<GraphicalSheetLabel>();
        public List<GraphicalLine> LyricsLines { get; } = new List<GraphicalLine>();
        public StaffLineActivitySymbol ActivitySymbol { get; private set; }

        /// <summary>
        /// The five horizontal lines, relative to the staff line's origin.
        /// </summary>
        public GraphicalLine[] StaffLines { get; private set; }

        /// <summary>
        /// Highest point of the content per sample (index / SamplingUnit = X), 0 at the top line.
        /// </summary>
        public float[] SkyLine { get; set; } = new float[0];

        /// <summary>
        /// Lowest point of the content per sample, 4 (the bottom line) where there is none below.
        /// </summary>
        public float[] BottomLine { get; set; } = new float[0];

        public bool isPartOfMultiStaffInstrument()
        {
            return ParentStaff.ParentInstrument.Staves.Count > 1;
        }

        /// <summary>
        /// Area left of the system where a tap switches this staff on or off.
        /// </summary>
        public void addActivitySymbolClickArea()
        {
            ActivitySymbol = new StaffLineActivitySymbol(this);
        }

        /// <summary>
        /// Sets the width, draws the five lines across it and resets the sky and bottom lines to the
        /// staff's own top and bottom.
        /// </summary>
        public void setWidth(float width, EngravingRules rules)
        {
            boundingBox.BorderRight = width;
            boundingBox.BorderBottom = rules.StaffHeight;
            StaffLines = new GraphicalLine[NumberOfLinesPerStaff];
            for (int i = 0; i < NumberOfLinesPerStaff; i++)
                StaffLines[i] = new GraphicalLine(new PointF_2D(0, i * distanceBetweenLines), new PointF_2D(width, i * distanceBetweenLines), rules.StaffLineWidth);
            int samples = (int)System.Math.Ceiling(width * rules.SamplingUnit) + 1;
            SkyLine = new float[samples];
            BottomLine = new float[samples];
            for (int i = 0; i < samples; i++)
                BottomLine[i] = rules.StaffHeight;
        }
    }
}
